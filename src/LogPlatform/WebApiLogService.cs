/*
 * Turns WebApi log objects into rows for the T_BAS_WEBAPILOG table. GetData builds a DataTable for
 * a batch of logs, and GetSqlParams builds parameters for the single-row INSERT text from
 * GetInsertSql. Both paths first call RefreshLogObject, which changes the passed log in place. It
 * fills in missing subsystem and object type names through the permission and metadata services.
 * For Log-type entries with real client info, it also puts the client ip and mac in front of the
 * message. Column names and types in CreateDataTable, GetSqlParams and the INSERT text must stay
 * aligned.
 */
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.LogPlatform;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace Kingdee.BOS.App.LogService.LogPlatform
{
    /// <summary>
    /// WebApi请求日志记录服务
    /// </summary>
    public class WebApiLogService : BaseLogPlatformService<WebApiLogObject>
    {
        /// <summary>
        /// 获取数据信息
        /// </summary>
        /// <param name="arg">日志对象，与处理日志的类型相关</param>
        public override string GetDataInfo(Object arg)
        {
            // No data info is derived for this log type, so arg is ignored.
            return "";
        }

        /// <summary>
        /// Adds one row per log in list order; an empty list gives an empty table that still has
        /// every column.
        /// </summary>
        protected override DataTable GetData(Context ctx, List<WebApiLogObject> logs)
        {
            var dt = CreateDataTable();
            DataRow row = null;
            foreach (var log in logs)
            {
                // Must run before the row is filled, because it may set ObjectTypeName and
                // Message, which feed FOBJECTTYPENAME and FCONTENT.
                RefreshLogObject(ctx, log);
                row = dt.NewRow();
                // Each row gets a new sequential GUID with its hyphens removed, so 36 characters
                // become 32 hex digits.
                row["FID"] = SequentialGuid.NewGuid().ToString().Replace("-", "");
                row["FCREATORID"] = log.CreatorId;
                row["FCREATORNAME"] = log.CreatorName;
                row["FBEGINTIME"] = log.BeginTime;
                row["FENDTIME"] = log.EndTime;
                // Duration in milliseconds: a begin of 10:00:00.000 and an end of 10:00:01.250
                // give 1250. It is negative if EndTime is before BeginTime.
                row["FCOSTTIME"] = (log.EndTime - log.BeginTime).TotalMilliseconds;
                row["FOBJECTTYPEID"] = log.ObjectTypeId;
                row["FOBJECTTYPENAME"] = log.ObjectTypeName;
                row["FOPERATENAME"] = log.OperationName;
                // Enum values are stored by name, not by number.
                row["FRUNRESULT"] = log.RunResult.ToString();
                row["FTRACKCODE"] = log.TrackCode;
                row["FTYPE"] = log.Type.ToString();
                // Taken after the refresh, so it reflects any names or message prefix added above.
                row["FCONTENT"] = log.ToString();
                dt.Rows.Add(row);
            }

            return dt;
        }

        /// <summary>
        /// Single-log form of GetData; each parameter name matches a placeholder in GetInsertSql.
        /// Each call makes a new FID, and each call refreshes the log again, so a Log-type message
        /// gains one more ip prefix per call.
        /// </summary>
        protected override List<SqlParam> GetSqlParams(Context ctx, WebApiLogObject log)
        {
            RefreshLogObject(ctx, log);
            var paramList = new List<SqlParam>
            {
                new SqlParam("@FID", KDDbType.String,SequentialGuid.NewGuid().ToString().Replace("-","")),
                new SqlParam("@FCREATORID", KDDbType.Int64,log.CreatorId),
                new SqlParam("@FCREATORNAME", KDDbType.String,log.CreatorName),
                new SqlParam("@FBEGINTIME", KDDbType.DateTime,log.BeginTime),
                new SqlParam("@FENDTIME", KDDbType.DateTime,log.EndTime),
                new SqlParam("@FCOSTTIME", KDDbType.Decimal,(log.EndTime - log.BeginTime).TotalMilliseconds),
                new SqlParam("@FOBJECTTYPEID", KDDbType.String,log.ObjectTypeId),
                new SqlParam("@FOBJECTTYPENAME", KDDbType.String,log.ObjectTypeName),
                new SqlParam("@FOPERATENAME", KDDbType.String,log.OperationName),
                new SqlParam("@FRUNRESULT", KDDbType.String,log.RunResult.ToString()),
                new SqlParam("@FTRACKCODE", KDDbType.String,log.TrackCode),
                new SqlParam("@FTYPE", KDDbType.String,log.Type.ToString()),
                new SqlParam("@FCONTENT", KDDbType.String,log.ToString()),
            };
            return paramList;
        }
        protected override string GetInsertSql()
        {
            // The column and value lists follow the same order as the parameters and DataTable
            // columns.
            return @"INSERT INTO T_BAS_WEBAPILOG(FID,FCREATORID,FCREATORNAME,FBEGINTIME,FENDTIME,FCOSTTIME,FOBJECTTYPEID,FOBJECTTYPENAME,FOPERATENAME,FRUNRESULT,FTRACKCODE,FTYPE,FCONTENT) VALUES(@FID,@FCREATORID,@FCREATORNAME,@FBEGINTIME,@FENDTIME,@FCOSTTIME,@FOBJECTTYPEID,@FOBJECTTYPENAME,@FOPERATENAME,@FRUNRESULT,@FTRACKCODE,@FTYPE,@FCONTENT)";
        }

        /// <summary>
        /// Column types mirror the KDDbType of each matching SqlParam, such as Int64 for FCREATORID
        /// and Decimal for FCOSTTIME.
        /// </summary>
        private DataTable CreateDataTable()
        {
            return new DataTable("T_BAS_WEBAPILOG") { Columns = { new DataColumn("FID",typeof(string)),
                                                new DataColumn("FCREATORID",typeof(Int64)),
                                                new DataColumn("FCREATORNAME",typeof(string)),
                                                new DataColumn("FBEGINTIME",typeof(DateTime)),
                                                new DataColumn("FENDTIME",typeof(DateTime)),
                                                new DataColumn("FCOSTTIME",typeof(Decimal)),
                                                new DataColumn("FOBJECTTYPEID",typeof(string)),
                                                new DataColumn("FOBJECTTYPENAME",typeof(string)),
                                                new DataColumn("FOPERATENAME",typeof(string)),
                                                new DataColumn("FRUNRESULT",typeof(string)),
                                                new DataColumn("FTRACKCODE",typeof(string)),
                                                new DataColumn("FTYPE",typeof(string)),
                                                new DataColumn("FCONTENT",typeof(string))
                                                } };
        }

        /// <summary>
        /// Returns a single space instead of an empty string when no name is found.
        /// RefreshLogObject only looks names up while they are empty, so a space stops repeat
        /// lookups on later refreshes.
        /// </summary>
        private string GetSubSystemName(Context ctx, string subSystemId)
        {
            if (subSystemId.IsNullOrEmptyOrWhiteSpace())
            {
                return " ";
            }

            var permService = ServiceFactory.GetService<IPermissionService>(ctx);

            LocaleValue subSystemName = permService.GetSubSystemNameById(ctx, subSystemId);
            String nameResult;
            // The name in the user's locale is preferred when it has visible text.
            if (subSystemName.TryGetValue(ctx.UserLocale.LCID, out nameResult) && !string.IsNullOrWhiteSpace(nameResult))
            {
                return nameResult;
            }

            // Otherwise the LocaleValue's default string form is used, and a space is returned if
            // that is blank too.
            nameResult = subSystemName.ToString();
            if (!string.IsNullOrWhiteSpace(nameResult))
            {
                return nameResult;
            }

            return " ";
        }

        /// <summary>
        /// Uses the same fallback chain as GetSubSystemName, but on business object metadata. A
        /// blank id or metadata that fails to load also gives a single space.
        /// </summary>
        private string GetObjectTypeName(Context ctx, string objectTypeId)
        {
            if (objectTypeId.IsNullOrEmptyOrWhiteSpace())
            {
                return " ";
            }

            var metaService = ServiceFactory.GetService<IMetaDataService>(ctx);
            AbstractBusinessMetadata objectMeta = metaService.Load(ctx, objectTypeId, true);
            if (objectMeta == null)
            {
                return " ";
            }

            string nameResult;
            if (objectMeta.Name.TryGetValue(ctx.UserLocale.LCID, out nameResult) && !string.IsNullOrWhiteSpace(nameResult))
            {
                return nameResult;
            }

            nameResult = objectMeta.Name.ToString();
            if (!string.IsNullOrWhiteSpace(nameResult))
            {
                return nameResult;
            }

            return " ";
        }

        private void RefreshLogObject(Context ctx, WebApiLogObject log)
        {
            // A lookup only happens when there is an id and the name is still null or empty.
            if (!string.IsNullOrEmpty(log.SubSystemId) && string.IsNullOrEmpty(log.SubSystemName))
            {
                log.SubSystemName = GetSubSystemName(ctx, log.SubSystemId);
            }

            if (!string.IsNullOrEmpty(log.ObjectTypeId) && string.IsNullOrEmpty(log.ObjectTypeName))
            {
                log.ObjectTypeName = GetObjectTypeName(ctx, log.ObjectTypeId);
            }

            // Only Log-type entries get the client header, and only when ClientInfo is present and
            // not the default info.
            if (log.Type == WebApiLogType.Log && ctx.ClientInfo != null && !ctx.ClientInfo.IsDefaultInfo)
            {
                var builder = new StringBuilder();
                builder.AppendFormat("ip【{0}】", ctx.ClientInfo.IpAddress);
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(ctx.ClientInfo.MacAddress))
                {
                    // The mac is added only when present, after a full-width space separator.
                    builder.AppendFormat("　mac【{0}】", ctx.ClientInfo.MacAddress);
                }

                // The ip/mac header sits on its own line, followed by the original message.
                builder.AppendLine();
                builder.Append(log.Message);
                log.Message = builder.ToString();
            }
        }
    }
}
