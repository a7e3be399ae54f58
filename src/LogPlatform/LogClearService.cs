/*
 * Runs as a scheduled cleanup that deletes log rows older than a configured number of days. Run
 * reads the system time once and passes it to each enabled cleaner. Each cleaner counts the
 * matching rows, deletes them in batches of up to 1000 and logs the count. Layout logs live in the
 * business database and are cleared first; the other three kinds live in the log database, so Run
 * stops before them when none is configured. Each cleaner catches and logs its own failures, so
 * one failing kind does not stop the next.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Log;
using Kingdee.BOS.LogPlatform;
using Kingdee.BOS.MultiLanguage;
using Kingdee.BOS.ServiceHelper;
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;

namespace Kingdee.BOS.App.LogService.LogPlatform
{
    public class LogClearService : IScheduleService
    {
        public void Run(Context ctx, Schedule schedule)
        {
            // A single timestamp bases every cleaner's cutoff on the same moment.
            DateTime systemDateTime = TimeServiceHelper.GetSystemDateTime(ctx);

            // 业务对象布局日志清理
            if (LogConfig.GetLayoutLogAutoClearEnabled(ctx))
            {
                ClearLayoutLog(ctx, systemDateTime);
            }

            // This check comes after the layout cleanup because that cleanup uses ctx rather than
            // ctx.LogDBContext.
            if (ctx.LogDBContext == null)
            {
                LoggerWithContext.Info(ctx, "后台计划日志清理任务", string.Format("未启用日志库,DbId:{0}", ctx.DBId));
                return;
            }

            // 插件日志清理
            if (LogConfig.GetPlugInLogAutoClearEnabled(ctx))
            {
                ClearPlugInLog(ctx, systemDateTime);
            }

            // WebAPI日志清理
            if (LogConfig.GetWebApiLogAutoClearEnabled(ctx))
            {
                ClearWebAPILog(ctx, systemDateTime);
            }

            //执行计划运行
            if (LogConfig.GetScheduleLogAutoClearEnabled(ctx))
            {
                ClearScheduleLog(ctx, systemDateTime);
            }
        }

        /// <summary>
        /// 清除业务对象布局日志
        /// </summary>
        private void ClearLayoutLog(Context ctx, DateTime nowTime)
        {
            // The cutoff is midnight of today minus the keep days. With 30 keep days, rows stamped
            // at or before midnight 30 days ago are removed, whatever time of day the job runs.
            int layoutLogKeepDays = LogConfig.GetLayoutLogKeepDays(ctx);
            DateTime endTime = nowTime.Date.AddDays(-layoutLogKeepDays);
            try
            {
                SqlParam param = new SqlParam("@EndTime", KDDbType.DateTime, endTime);
                string sql = "SELECT Count(1) rws FROM T_BAS_LAYOUTLOG WHERE FMODIFICATIONTIME<=@EndTime";
                // The count runs on ctx, the business database, which is where LayoutLogService
                // writes these rows.
                int rows = DBUtils.ExecuteScalar<int>(ctx, sql, 0, param);
                if (rows > 0)
                {
                    int batchSize = 1000;
                    // The pass count rounds up: 2500 rows give 2500 / 1000 = 2 with remainder 500,
                    // so 3 passes, while 2000 rows give exactly 2.
                    int passes = rows % batchSize == 0 ? rows / batchSize : rows / batchSize + 1;
                    for (int i = 0; i < passes; i++)
                    {
                        // Each pass removes at most 1000 matching rows chosen by the subquery. The
                        // statement repeats unchanged because each pass deletes what it selected,
                        // so the next subquery picks the next rows that still match.
                        string delSql = @"DELETE FROM T_BAS_LAYOUTLOG WHERE FID IN(
                                      SELECT TOP 1000 FID FROM T_BAS_LAYOUTLOG WHERE FMODIFICATIONTIME <= @EndTime) ";
                        DBUtils.Execute(ctx, delSql, param);
                    }
                }
                // The reported figure is the count taken before deleting, not a tally of the rows
                // actually removed.
                LoggerWithContext.Info(ctx, "业务对象布局日志清理完毕", string.Format("本次清理{0}条日志", rows));
            }
            catch (Exception ex)
            {
                LoggerWithContext.Error(ctx, "BOS-LogClearService.ClearLayoutLog()", string.Format("业务对象布局日志清理失败，错误信息：{0}", ex.Message), ex);
            }
        }

        /// <summary>
        /// 清除插件日志
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="nowTime"></param>
        private void ClearPlugInLog(Context ctx, DateTime nowTime)
        {
            // Uses the same count-then-batch pattern as the layout cleanup, but both queries go to
            // the log database and filter on FCREATETIME.
            int plugInLogKeepDays = LogConfig.GetPlugInLogKeepDays(ctx);
            DateTime endTime = nowTime.Date.AddDays(-plugInLogKeepDays);
            try
            {
                SqlParam param = new SqlParam("@EndTime", KDDbType.DateTime, endTime);
                string sql = "SELECT Count(1) rws FROM T_BAS_PLUGINLOG WHERE FCREATETIME <= @EndTime";
                int rows = DBUtils.ExecuteScalar<int>(ctx.LogDBContext, sql, 0, param);
                if (rows > 0)
                {
                    int batchSize = 1000;
                    int passes = rows % batchSize == 0 ? rows / batchSize : rows / batchSize + 1;
                    for (int i = 0; i < passes; i++)
                    {
                        string delSql = @"DELETE FROM T_BAS_PLUGINLOG WHERE FID IN(
                                      SELECT TOP 1000 FID FROM T_BAS_PLUGINLOG WHERE FCREATETIME <= @EndTime ) ";
                        DBUtils.Execute(ctx.LogDBContext, delSql, param);
                    }
                }
                LoggerWithContext.Info(ctx, "插件日志清理完毕", string.Format("本次清理{0}条日志", rows));
            }
            catch (Exception ex)
            {
                LoggerWithContext.Error(ctx, "BOS-LogClearService.ClearPlugInLog()", string.Format("插件日志清理失败，错误信息：{0}", ex.Message), ex);
            }
        }

        /// <summary>
        /// 清除WebAPI日志
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="nowTime"></param>
        private void ClearWebAPILog(Context ctx, DateTime nowTime)
        {
            int webApiLogKeepDays = LogConfig.GetWebApiLogKeepDays(ctx);
            DateTime endTime = nowTime.Date.AddDays(-webApiLogKeepDays);
            try
            {
                // The fragment ends with a space so the appended AND clause joins correctly. The
                // same fragment feeds both the count and the delete, which keeps them on the same
                // set of rows.
                string strSql = " FBEGINTIME <= @EndTime ";
                // 默认成功、警告、INFO类型日志清除
                List<string> logList = new List<string>()
                {
                    string.Format("'{0}'", WebApiLogType.Success),      // 成功
                    string.Format("'{0}'", WebApiLogType.Warm),         // 警告
                    string.Format("'{0}'", WebApiLogType.Info),         // INFO
                };
                // 根据系统参数判断是否清除错误日志
                if (!LogConfig.GetKeepWebApiErrorLog(ctx))  // 错误
                {
                    // Error entries are removed only when the setting to keep WebAPI errors is
                    // off; otherwise they survive past the cutoff.
                    logList.Add(string.Format("'{0}'", WebApiLogType.Error.ToString()));
                }

                // 按日志分类删除
                if (logList.Count > 0)
                {
                    // Enum names are wrapped in single quotes and joined, producing a clause such
                    // as FTYPE IN ('Success','Warm','Info') when errors are kept.
                    strSql += string.Format("AND FTYPE IN ({0}) ", string.Join(",", logList));
                }

                SqlParam param = new SqlParam("@EndTime", KDDbType.DateTime, endTime);
                string sql = "SELECT Count(1) rws FROM T_BAS_WEBAPILOG WHERE " + strSql;
                int rows = DBUtils.ExecuteScalar<int>(ctx.LogDBContext, sql, 0, param);
                if (rows > 0)
                {
                    int batchSize = 1000;
                    int passes = rows % batchSize == 0 ? rows / batchSize : rows / batchSize + 1;
                    for (int i = 0; i < passes; i++)
                    {
                        // The filter fragment is formatted into the subquery, so the one @EndTime
                        // parameter is shared by the count and every delete pass.
                        string delSql = string.Format(@"DELETE FROM T_BAS_WEBAPILOG WHERE FID IN( SELECT TOP 1000 FID FROM T_BAS_WEBAPILOG WHERE {0} ) ", strSql);
                        DBUtils.Execute(ctx.LogDBContext, delSql, param);
                    }
                }
                LoggerWithContext.Info(ctx, "WebAPI日志清理完毕", string.Format("本次清理{0}条日志", rows));
            }
            catch (Exception ex)
            {
                LoggerWithContext.Error(ctx, "BOS-LogClearService.ClearWebAPILog()", string.Format("WebAPI日志清理失败，错误信息：{0}", ex.Message), ex);
            }
        }

        /// <summary>
        /// 清除执行计划日志
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="nowTime"></param>
        private void ClearScheduleLog(Context ctx, DateTime nowTime)
        {
            // Applies the same cutoff rule as the other cleaners, measured here against FBEGINTIME
            // in the schedule log.
            int schLogKeepDays = LogConfig.GetScheduleLogKeepDays(ctx);
            DateTime endTime = nowTime.Date.AddDays(-schLogKeepDays);
            try
            {
                string strSql = " FBEGINTIME <= @EndTime ";

                // 默认执行、结束日志清除
                List<string> logList = new List<string>()
                {
                    string.Format("'{0}'", ScheduleLogType.TaskRun),      // 执行
                    string.Format("'{0}'", ScheduleLogType.TaskEnd),      // 结束
                };

                // 根据系统参数判断是否清除错误日志
                if (!LogConfig.GetKeepScheduleErrorLog(ctx))  // 错误
                {
                    // Error and monitor entries each have their own keep setting, while run and
                    // end entries are always eligible for deletion.
                    logList.Add(string.Format("'{0}'", ScheduleLogType.Error.ToString()));
                }
                // 根据系统参数判断是否清除监控日志
                if (!LogConfig.GetKeepScheduleMonitorLog(ctx))  // 监控
                {
                    logList.Add(string.Format("'{0}'", ScheduleLogType.Monitor.ToString()));
                }

                // 按日志分类删除
                if (logList.Count > 0)
                {
                    strSql += string.Format("AND FTYPE IN ({0}) ", string.Join(",", logList));
                }

                SqlParam param = new SqlParam("@EndTime", KDDbType.DateTime, endTime);
                string sql = "SELECT Count(1) rws FROM T_BAS_SCHEDULELOG WHERE " + strSql;
                // The count applies the type filter, so kept error or monitor rows are neither
                // counted nor deleted.
                int rows = DBUtils.ExecuteScalar<int>(ctx.LogDBContext, sql, 0, param);
                if (rows > 0)
                {
                    int batchSize = 1000;
                    int passes = rows % batchSize == 0 ? rows / batchSize : rows / batchSize + 1;
                    for (int i = 0; i < passes; i++)
                    {
                        string delSql = string.Format(@"DELETE FROM T_BAS_SCHEDULELOG WHERE FID IN( SELECT TOP 1000 FID FROM T_BAS_SCHEDULELOG WHERE {0} ) ", strSql);
                        DBUtils.Execute(ctx.LogDBContext, delSql, param);
                    }
                }
                LoggerWithContext.Info(ctx, "执行计划日志清理完毕", string.Format("本次清理{0}条日志", rows));
            }
            catch (Exception ex)
            {
                // The failure is logged and swallowed so that Run carries on.
                LoggerWithContext.Error(ctx, "BOS-LogClearService.ClearScheduleLog()", string.Format("执行计划日志清理失败，错误信息：{0}", ex.Message), ex);
            }
        }
    }
}
