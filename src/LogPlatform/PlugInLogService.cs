/*
 * Stores plugin log records in T_BAS_PLUGINLOG through the base service. The base calls
 * GetSqlParams with the insert for one record, and GetData for a list that it bulk inserts. Both
 * paths fill the same eight columns and generate a fresh key for each record.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.LogPlatform;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Data;
using Kingdee.BOS;

namespace Kingdee.BOS.App.LogService.LogPlatform
{
    public class PlugInLogService : BaseLogPlatformService<PlugInLogObject>
    {
        protected override DataTable GetData(Context ctx, List<PlugInLogObject> logs)
        {
            // Column names and types match the columns of T_BAS_PLUGINLOG named in the insert,
            // with one row per log object.
            DataTable dt = new DataTable("T_BAS_PLUGINLOG");
            dt.Columns.Add(new DataColumn("FID", typeof(string)));
            dt.Columns.Add(new DataColumn("FCREATORNAME", typeof(string)));
            dt.Columns.Add(new DataColumn("FCREATETIME", typeof(DateTime)));
            dt.Columns.Add(new DataColumn("FOBJECTTYPEID", typeof(string)));
            dt.Columns.Add(new DataColumn("FCLASSNAME", typeof(string)));
            dt.Columns.Add(new DataColumn("FMETHODNAME", typeof(string)));
            dt.Columns.Add(new DataColumn("FPARAMETER", typeof(string)));
            dt.Columns.Add(new DataColumn("FCONTENT", typeof(string)));

            foreach (var log in logs)
            {
                DataRow row = dt.NewRow();
                // A sequential GUID without dashes (32 hex characters) gives each row its own key,
                // even within one batch.
                row["FID"] = SequentialGuid.NewGuid().ToString().Replace("-", "");
                row["FCREATORNAME"] = log.CreatorName;
                row["FCREATETIME"] = log.CreateTime;
                row["FOBJECTTYPEID"] = log.ObjectTypeId;
                row["FCLASSNAME"] = log.ClassName;
                row["FMETHODNAME"] = log.MethodName;
                row["FPARAMETER"] = log.Parameter;
                row["FCONTENT"] = log.Content;
                dt.Rows.Add(row);
            }

            return dt;
        }

        /// <summary>
        /// Unlike the layout service, text fields are bound as they are, with no empty strings
        /// substituted for nulls.
        /// </summary>
        protected override List<SqlParam> GetSqlParams(Context ctx, PlugInLogObject log)
        {
            List<SqlParam> inParams = new List<SqlParam>
            {
                new SqlParam("@FID", KDDbType.String, SequentialGuid.NewGuid().ToString().Replace("-", "")),
                new SqlParam("@FCREATORNAME", KDDbType.String, log.CreatorName),
                new SqlParam("@FCREATETIME", KDDbType.DateTime, log.CreateTime),
                new SqlParam("@FOBJECTTYPEID", KDDbType.String, log.ObjectTypeId),
                new SqlParam("@FCLASSNAME", KDDbType.String, log.ClassName),
                new SqlParam("@FMETHODNAME",KDDbType.String, log.MethodName),
                new SqlParam("@FPARAMETER",KDDbType.String, log.Parameter),
                new SqlParam("@FCONTENT",KDDbType.String, log.Content)
            };
            return inParams;
        }

        protected override string GetInsertSql()
        {
            // Returns a fixed statement that is never empty, so the base class's early return on
            // empty SQL never triggers.
            return $"INSERT INTO T_BAS_PLUGINLOG (FID,FCREATORNAME,FCREATETIME,FOBJECTTYPEID,FCLASSNAME,FMETHODNAME,FPARAMETER,FCONTENT) VALUES(@FID,@FCREATORNAME,@FCREATETIME,@FOBJECTTYPEID,@FCLASSNAME,@FMETHODNAME,@FPARAMETER,@FCONTENT)";
        }
    }
}
