/*
 * Writes layout change records into T_BAS_LAYOUTLOG, one record per call. Unlike the base service,
 * it writes through the main business context rather than the log database, and it does not skip
 * when no log database is configured. LogClearService counts and deletes these rows through that
 * same business context.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.LogPlatform;
using Kingdee.BOS.MultiLanguage;
using System;
using System.Collections.Generic;
using Kingdee.BOS.Util;
using Kingdee.BOS.Log;
using Newtonsoft.Json;
using Kingdee.BOS;

namespace Kingdee.BOS.App.LogService.LogPlatform
{
    public class LayoutLogService : BaseLogPlatformService<LayoutLogObject>
    {
        /// <summary>
        /// Null text fields become empty strings before binding, and the key is a new sequential
        /// GUID with its dashes removed, giving a 32-character hex value.
        /// </summary>
        protected override List<SqlParam> GetSqlParams(Context ctx, LayoutLogObject log)
        {
            List<SqlParam> inParams = new List<SqlParam>
            {
                new SqlParam("@FID", KDDbType.String, SequentialGuid.NewGuid().ToString().Replace("-", "")),
                new SqlParam("@FMODIFIERID", KDDbType.Int64, log.ModifierId),
                new SqlParam("@FMODIFICATIONTIME", KDDbType.DateTime, log.ModificationTime),
                new SqlParam("@FOBJECTTYPEID", KDDbType.String, log.ObjectTypeId ?? string.Empty),
                new SqlParam("@FOPERATIONOBJECTKEY", KDDbType.String, log.OperationObjectKey ?? string.Empty),
                new SqlParam("@FOPERATIONTYPE", KDDbType.String, log.OperationType ?? string.Empty),
                new SqlParam("@FCLIENTTYPE", KDDbType.String, log.ClientType ?? string.Empty),
                new SqlParam("@FISREAD", KDDbType.Boolean, log.IsRead),
                new SqlParam("@FLAYOUTINFO", KDDbType.String, log.LayoutInfo ?? string.Empty),
                new SqlParam("@FLAYOUTID", KDDbType.String, log.LayoutId ?? string.Empty)
            };
            return inParams;
        }

        protected override string GetInsertSql()
        {
            return @"INSERT INTO T_BAS_LAYOUTLOG (FID,FMODIFIERID,FMODIFICATIONTIME,FOBJECTTYPEID,FOPERATIONOBJECTKEY,FOPERATIONTYPE,FCLIENTTYPE,FISREAD,FLAYOUTINFO,FLAYOUTID) 
VALUES(@FID,@FMODIFIERID,@FMODIFICATIONTIME,@FOBJECTTYPEID,@FOPERATIONOBJECTKEY,@FOPERATIONTYPE,@FCLIENTTYPE,@FISREAD,@FLAYOUTINFO,@FLAYOUTID)";
        }

        /// <summary>
        /// Follows the same steps as the base Save, except that DBUtils.Execute receives ctx
        /// itself, so the row lands in the business database.
        /// </summary>
        protected override void Save(Context ctx, LayoutLogObject log)
        {
            string sql = GetInsertSql();
            if (string.IsNullOrEmpty(sql))
            {
                return;
            }
            var parameters = GetSqlParams(ctx, log);
            DBUtils.Execute(ctx, sql, parameters);
        }

        /// <summary>
        /// Overrides the base to drop its log-database check. A single object goes to Save, and any
        /// exception is logged with the argument serialized to JSON instead of being rethrown.
        /// </summary>
        public override void Excute(Context ctx, object arg)
        {
            try
            {
                LayoutLogObject log = arg as LayoutLogObject;
                if (log != null)
                {
                    Save(ctx, log);
                    return;
                }

                List<LayoutLogObject> logs = arg as List<LayoutLogObject>;
                if (logs != null)
                {
                    throw new NotImplementedException("BatchSave layout log is not implemented.");
                }
            }
            catch (Exception ex)
            {
                LoggerWithContext.Error(ctx, this.GetType().FullName, string.Format("data:{0}", JsonConvert.SerializeObject(arg)), ex);
            }
        }
    }
}
