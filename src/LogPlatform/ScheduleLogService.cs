/*
 * Stores scheduled task run records in T_BAS_SCHEDULELOG, either one at a time through
 * GetSqlParams or in bulk through GetData. Before either path writes a record, it fills a missing
 * task name from T_BAS_SCHEDULETYPE_L in the business database, caching the localized names per
 * database and task type. Both paths derive the run duration and store enum values as their names.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.LogPlatform;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Kingdee.BOS;

namespace Kingdee.BOS.App.LogService.LogPlatform
{
    public class ScheduleLogService : BaseLogPlatformService<ScheduleLogObject>
    {
        /// <summary>
        /// Returns an empty string whatever the argument.
        /// </summary>
        public override string GetDataInfo(object arg)
        {
            return string.Empty;
        }

        protected override DataTable GetData(Context ctx, List<ScheduleLogObject> logs)
        {
            DataTable schLogTable = CreateDataTable();
            DataRow scheduleRow = null;

            foreach (var logObj in logs)
            {
                // This must run before the row is filled, because it may set TaskName on the log
                // object, which also changes the caller's object.
                RefreshLogObject(ctx, logObj);
                scheduleRow = schLogTable.NewRow();
                scheduleRow["FID"] = SequentialGuid.NewGuid().ToString().Replace("-", "");
                scheduleRow["FCREATORID"] = logObj.CreatorId;
                scheduleRow["FCREATORNAME"] = logObj.CreatorName;
                scheduleRow["FBEGINTIME"] = logObj.BeginTime;
                scheduleRow["FENDTIME"] = logObj.EndTime;
                // Stores the elapsed time in milliseconds: a start at 10:00:00.000 and an end at
                // 10:00:02.500 store 2500, and an end earlier than the start gives a negative
                // value.
                scheduleRow["FCOSTTIME"] = (logObj.EndTime - logObj.BeginTime).TotalMilliseconds;
                scheduleRow["FSCHEDULETYPEID"] = logObj.TaskId;
                scheduleRow["FSCHEDULETYPENAME"] = logObj.TaskName;
                scheduleRow["FRUNRESULT"] = logObj.RunResult.ToString();
                scheduleRow["FTRACKCODE"] = logObj.TrackCode;
                scheduleRow["FTYPE"] = logObj.Type.ToString();
                // The object's own ToString output is stored as the content text.
                scheduleRow["FCONTENT"] = logObj.ToString();
                schLogTable.Rows.Add(scheduleRow);
            }

            return schLogTable;
        }

        protected override List<SqlParam> GetSqlParams(Context ctx, ScheduleLogObject log)
        {
            // Fills in the task name first, so the single-record insert carries the same name the
            // batch path would.
            RefreshLogObject(ctx, log);
            List<SqlParam> inParams = new List<SqlParam>
            {
                new SqlParam("@FID", KDDbType.String, SequentialGuid.NewGuid().ToString().Replace("-", "")),
                new SqlParam("@FCREATORID", KDDbType.Int64, log.CreatorId),
                new SqlParam("@FCREATORNAME", KDDbType.String, log.CreatorName),
                new SqlParam("@FBEGINTIME", KDDbType.DateTime, log.BeginTime),
                new SqlParam("@FENDTIME", KDDbType.DateTime, log.EndTime),
                new SqlParam("@FCOSTTIME", KDDbType.Decimal, (log.EndTime - log.BeginTime).TotalMilliseconds),
                new SqlParam("@FSCHEDULETYPEID", KDDbType.String, log.TaskId),
                new SqlParam("@FSCHEDULETYPENAME", KDDbType.String, log.TaskName),
                new SqlParam("@FRUNRESULT", KDDbType.String, log.RunResult.ToString()),
                new SqlParam("@FTRACKCODE", KDDbType.String, log.TrackCode),
                new SqlParam("@FTYPE", KDDbType.String, log.Type.ToString()),
                new SqlParam("@FCONTENT", KDDbType.String, log.ToString())
            };
            return inParams;
        }

        protected override string GetInsertSql()
        {
            return @"INSERT INTO T_BAS_SCHEDULELOG(FID,FCREATORID,FCREATORNAME,FBEGINTIME,FENDTIME,FCOSTTIME,FSCHEDULETYPEID,FSCHEDULETYPENAME,FRUNRESULT,FTRACKCODE,FTYPE,FCONTENT) VALUES(@FID,@FCREATORID,@FCREATORNAME,@FBEGINTIME,@FENDTIME,@FCOSTTIME,@FSCHEDULETYPEID,@FSCHEDULETYPENAME,@FRUNRESULT,@FTRACKCODE,@FTYPE,@FCONTENT)";
        }

        /// <summary>
        /// Column names and types line up with the insert statement, and FCOSTTIME is decimal so it
        /// can hold fractional milliseconds.
        /// </summary>
        private DataTable CreateDataTable()
        {
            DataTable schLogTable = new DataTable("T_BAS_SCHEDULELOG");
            schLogTable.Columns.Add(new DataColumn("FID", typeof(string)));
            schLogTable.Columns.Add(new DataColumn("FCREATORID", typeof(long)));
            schLogTable.Columns.Add(new DataColumn("FCREATORNAME", typeof(string)));
            schLogTable.Columns.Add(new DataColumn("FBEGINTIME", typeof(DateTime)));
            schLogTable.Columns.Add(new DataColumn("FENDTIME", typeof(DateTime)));
            schLogTable.Columns.Add(new DataColumn("FCOSTTIME", typeof(decimal)));
            schLogTable.Columns.Add(new DataColumn("FSCHEDULETYPEID", typeof(string)));
            schLogTable.Columns.Add(new DataColumn("FSCHEDULETYPENAME", typeof(string)));
            schLogTable.Columns.Add(new DataColumn("FRUNRESULT", typeof(string)));
            schLogTable.Columns.Add(new DataColumn("FTRACKCODE", typeof(string)));
            schLogTable.Columns.Add(new DataColumn("FTYPE", typeof(string)));
            schLogTable.Columns.Add(new DataColumn("FCONTENT", typeof(string)));

            return schLogTable;
        }

        /// <summary>
        /// 计划任务名称
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="taskId"></param>
        /// <returns></returns>
        private string GetTaskName(Context ctx, string taskId)
        {
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(taskId))
            {
                return " ";
            }
            LocaleValue localeValue = GetScheduleTypeNameById(ctx, taskId);
            string nameResult;
            // A locale entry that is missing or blank falls through to the LocaleValue's own
            // string form.
            if (localeValue.TryGetValue(ctx.UserLocale.LCID, out nameResult) && !string.IsNullOrWhiteSpace(nameResult))
            {
                return nameResult;
            }
            else
            {
                nameResult = localeValue.ToString();
                if (!string.IsNullOrWhiteSpace(nameResult))
                {
                    return nameResult;
                }
            }

            return " ";
        }

        /// <summary>
        /// 根据计划类型ID查询计划名称
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="scheduleTypeId"></param>
        /// <returns></returns>
        private LocaleValue GetScheduleTypeNameById(Context ctx, string scheduleTypeId)
        {
            string cacheKey = string.Format("GetScheduleTypeNameById_{0}", scheduleTypeId);
            LocaleValue localeValue = CacheUtil.GetCache(ctx.DBId, "BOS_SubSystem", cacheKey) as LocaleValue;
            if (localeValue == null)
            {
                // An empty LocaleValue is still cached when no rows match, so unknown ids are not
                // queried again.
                localeValue = new LocaleValue();
                string strSql = "SELECT FLOCALEID,FNAME FROM T_BAS_SCHEDULETYPE_L WHERE FSCHEDULETYPEID=@ScheduleTypeId";
                SqlParam p = new SqlParam("@ScheduleTypeId", KDDbType.AnsiString, scheduleTypeId);
                using (IDataReader reader = DBUtils.ExecuteReader(ctx, strSql, p))
                {
                    while (reader.Read())
                    {
                        // Each row maps a locale id to its name; if a locale id repeats, the last
                        // name read is kept.
                        localeValue[DBReaderUtils.GetInt(reader, "FLOCALEID")] = DBReaderUtils.GetString(reader, "FNAME");
                    }
                }
                CacheUtil.SetCache(ctx.DBId, "BOS_SubSystem", cacheKey, localeValue);
            }

            return localeValue;
        }

        /// <summary>
        /// 刷新日志对象的TaskName属性
        /// </summary>
        /// <param name="log"></param>
        private void RefreshLogObject(Context ctx, ScheduleLogObject log)
        {
            // Fills in only a missing name. A TaskName that is already set, even to the single
            // space from GetTaskName, is left alone.
            if (!string.IsNullOrEmpty(log.TaskId) && string.IsNullOrEmpty(log.TaskName))
            {
                log.TaskName = GetTaskName(ctx, log.TaskId);
            }
        }
    }
}
