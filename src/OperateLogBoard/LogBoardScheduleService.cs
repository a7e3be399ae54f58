/*
 * Runs as a scheduled job that keeps the day summaries in T_BAS_LOGBOARDDAY current. It first
 * deletes old days. It then writes yesterday's summary if none is stored. Finally it walks
 * backwards from the day before the earliest stored day, filling gaps until ten days have been
 * written or the 365-day limit is reached. Each day's rows come from the live log tables plus
 * either the backup tables, when database backup is off, or the log database context, when backup
 * is on. MergeByKey combines them into one row per key before insert. An exception is logged and
 * ends the run, and later steps are skipped.
 */
using Kingdee.BOS.BusinessEntity.OperateLogBoard;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;

namespace Kingdee.BOS.App.LogService.OperateLogBoard
{
    public class LogBoardScheduleService : IScheduleService
    {
        /// <summary>
        /// Only days that actually produced rows count toward this limit. Days with no log rows do
        /// not reduce it, so the walk can continue until the 365-day cutoff.
        /// </summary>
        private const int HISTORYDAYS = 10;
        public void Run(Context ctx, Kingdee.BOS.Core.Schedule schedule)
        {
            try
            {
                LogBoardWriter writer = new LogBoardWriter(ctx);
                LogBoardReader reader = new LogBoardReader(ctx);
                DateTime earliestDate = reader.GetLogBoadEarlistDate();
                // Deletes every day from the earliest stored one up to the 365-day retention window,
                // so days left by runs that did not happen go as well.
                writer.ClearHistroy(earliestDate.AddDays(-1), DateTime.Now.AddDays(-365));
                DateTime yesterday = DateTime.Now.AddDays(-1);
                var logSrv = ServiceFactory.GetLogService(ctx);
                var rule = logSrv.GetOperateLogRule(ctx);
                // If any summary row exists for yesterday, the step is skipped, so running the job
                // again does not insert yesterday twice.
                if (!reader.IsExistObjOpDayStastic(yesterday))
                {
                    var logBoadDayLog = reader.GetOperateLogDay(yesterday, false);
                    // A backup may already have moved yesterday's rows: read them where the backfill below reads them.
                    if (!rule.enableLogDBBackup) logBoadDayLog.AddRange(reader.GetOperateLogMultiDays(yesterday, yesterday, true));
                    else if (ctx.LogDBContext != null) logBoadDayLog.AddRange(new LogBoardReader(ctx.LogDBContext).GetOperateLogMultiDays(yesterday, yesterday, false));
                    writer.BatchInsertLogBoardDay(MergeByKey(logBoadDayLog));
                }

                int currCount = HISTORYDAYS;
                while (currCount > 0)
                {
                    // Each pass moves back one day before checking the cutoff, so the first pass
                    // looks at the day before the earliest stored day.
                    earliestDate = earliestDate.AddDays(-1);
                    if (earliestDate < DateTime.Now.AddDays(-365))
                    {
                        break;
                    }

                    if (!reader.IsExistObjOpDayStastic(earliestDate))
                    {
                        List<ObjOperateDayStastic> logBoadDayLog = new List<ObjOperateDayStastic>();
                        logBoadDayLog.AddRange(reader.GetOperateLogDay(earliestDate, false));
                        if (!rule.enableLogDBBackup)
                        {
                            //从作业表做数据处理.
                            logBoadDayLog.AddRange(reader.GetOperateLogMultiDays(earliestDate, earliestDate, true));
                        }
                        else if (rule.enableLogDBBackup && ctx.LogDBContext != null)
                        {
                            LogBoardReader bkDbReader = new LogBoardReader(ctx.LogDBContext);
                            logBoadDayLog.AddRange(bkDbReader.GetOperateLogMultiDays(earliestDate, earliestDate, false));
                        }

                        if (logBoadDayLog != null && logBoadDayLog.Count > 0)
                        {
                            writer.BatchInsertLogBoardDay(MergeByKey(logBoadDayLog));
                            currCount--;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerWithContext.Error(ctx, "BAS", string.Format("LogBoardScheduleService Error:{0}", ex.Message), ex);
            }
        }

        /// <summary>
        /// The live and the backup reads are grouped each on its own; a day split between them gets one row per
        /// object type and operation.
        /// </summary>
        private static List<ObjOperateDayStastic> MergeByKey(List<ObjOperateDayStastic> dayLogs)
        {
            Dictionary<ObjOperateKey, ObjOperateDayStastic> merged = new Dictionary<ObjOperateKey, ObjOperateDayStastic>();
            foreach (var item in dayLogs)
            {
                ObjOperateKey key = new ObjOperateKey() { ObjectTypeId = item.ObjectTypeId, OperateName = item.OperateName };
                if (!merged.ContainsKey(key))
                {
                    // The first item is stored as is and is then updated in place, so objects in
                    // the input list change.
                    merged[key] = item;
                    continue;
                }

                var stastic = merged[key];
                stastic.SumTimeConsumed += item.SumTimeConsumed;
                stastic.NumOfTimes += item.NumOfTimes;
                // This gives a weighted average over both sources: live rows with sum 50 over 5
                // calls plus backup rows with sum 30 over 1 call give 80 / 6, about 13.33.
                stastic.AvgTimeConsumed = stastic.SumTimeConsumed / stastic.NumOfTimes;
            }

            return new List<ObjOperateDayStastic>(merged.Values);
        }
    }
}
