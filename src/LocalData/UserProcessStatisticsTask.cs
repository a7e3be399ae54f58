/*
 * Once a month, on a configured day, rebuilds last month's per-user counts of completed approval
 * processes. StartStatistics reads the trigger day from the schedule's parameter string and checks
 * it against today. On a match it deletes rows stamped with last month, then inserts counts from
 * the live workflow tables and again from the history tables. Both inserts use the same month
 * range and stamp. Each insert logs and swallows its own KDException, so one failing does not stop
 * the other.
 */
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using System;
using Kingdee.BOS.Util;
using Kingdee.BOS.Log;
using System.Collections.Generic;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.DataEntity.Metadata.BizEntity;
using Kingdee.BOS.DataEntity.Serialization;
using Kingdee.BOS.DataEntity.ValueConvertPlugIn;
using Kingdee.BOS.DataEntity.Entity;
using Kingdee.BOS.App.Data;
using System.Globalization;
using System.Linq;

namespace Kingdee.BOS.App.LogService.LocalData
{
    internal class UserProcessStatisticsTask : AbstractLocalDataStatisticsTask
    {
        public override void StartStatistics(Context ctx, Schedule schedule)
        {
            // ParameterFormId is read as comma-separated key:value pairs, e.g. "MonthStart:05"
            // gives key MonthStart and value 05; a pair with no colon maps to itself, and a
            // repeated key makes ToDictionary throw.
            var settings = schedule.ParameterFormId.Split(',');
            var parameters = settings.ToDictionary(s => s.Split(':').FirstOrDefault(), s => s.Split(':').LastOrDefault());

            var monthStart = "03";
            // TryGetValue sets monthStart to null when the key is missing, so the default has to
            // be written back.
            if (!parameters.TryGetValue("MonthStart", out monthStart))
            {
                monthStart = "03";
            }

            var today = DateTime.Today;
            // Runs only on the day of the month named by MonthStart: with "05", today's date
            // string must end in 05. The value must be two digits, because "5" never matches.
            if (today.ToString("yyyyMMdd") == DateTime.Today.ToString("yyyyMM") + monthStart)
            {
                // statisticsTime is midnight on the first of the current month, which is the
                // exclusive end of the counted range.
                var statisticsTime = DateTime.ParseExact(DateTime.Today.ToString("yyyyMM") + "01", "yyyyMMdd", CultureInfo.CurrentCulture);

                // Deleting last month's rows first lets a second run on the same day replace them
                // instead of adding to them.
                ClearUserProcessLastMonth(ctx);
                StatisticsUserProcess(ctx, statisticsTime);
                StatisticsUserProcessHis(ctx, statisticsTime);
            }
        }

        /// <summary>
        /// 获取月初时间以及上月时间
        /// </summary>
        /// <returns></returns>
        private static List<SqlParam> GetSqlParameters()
        {
            var result = new List<SqlParam>();
            try
            {
                // @fdate and @startTime both hold the first of the previous month, and @endTime
                // the first of the current month; if a KDException is caught, the list holds
                // whatever was added before it.
                var curMonth = DateTime.ParseExact(DateTime.Today.ToString("yyyyMM") + "01", "yyyyMMdd", CultureInfo.CurrentCulture);
                var lastMonth = curMonth.AddMonths(-1);
                result.Add(new SqlParam("@fdate", KDDbType.DateTime, lastMonth));
                result.Add(new SqlParam("@startTime", KDDbType.DateTime, lastMonth));
                result.Add(new SqlParam("@endTime", KDDbType.DateTime, curMonth));

            }
            catch (KDException ex)
            {
                Logger.Error("UserProcessStatisticsTask", "GetSqlParameters", ex);
            }

            return result;
        }

        /// <summary>
        /// 清除上个月的数据
        /// </summary>
        /// <param name="ctx"></param>
        private void ClearUserProcessLastMonth(Context ctx)
        {
            var curMonth = DateTime.ParseExact(DateTime.Today.ToString("yyyyMM") + "01", "yyyyMMdd", CultureInfo.CurrentCulture);
            var lastMonth = curMonth.AddMonths(-1);

            // Rows are matched on FMONTH equal to the first of the previous month, which is the
            // same stamp both inserts write.
            var clearSql = string.Format("delete from T_BAS_STCUSERPROCESS where FMONTH={{ts'{0}'}} ", lastMonth.ToString(("yyyy-MM-dd HH:mm:ss")));

            Kingdee.BOS.ServiceHelper.DBServiceHelper.Execute(ctx, clearSql);
        }

        /// <summary>
        /// 统计在制流程信息
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="curMonth"></param>
        private static void StatisticsUserProcess(Context ctx, DateTime curMonth)
        {
            try
            {
                // Counts distinct process instances per receiver and object type among processes
                // and approval items with status '1', completed from the first of last month up to
                // but not including the first of this month. Each row is stamped with last month's
                // first day. E.g. a receiver with three such instances of one object type gets
                // FCOUNTS 3.
                var insertSql =
                    string.Format(@"insert into T_BAS_STCUSERPROCESS(FID,FUSERID,FOBJECTTYPEID,FCOUNTS,FMONTH)
                                    select newid(),FRECEIVERID,FOBJECTTYPEID,COUNT(1) AS COUNTS,{{ts'{0}'}} from
                                    (select distinct I.FRECEIVERID,A.FOBJECTTYPEID,P.FPROCINSTID FROM T_WF_PROCINST P 
                                    INNER JOIN T_WF_ASSIGN S ON S.FPROCINSTID=P.FPROCINSTID
                                    INNER JOIN T_WF_APPROVALASSIGN A ON A.FASSIGNID=S.FASSIGNID
                                    INNER JOIN T_WF_APPROVALITEM I ON I.FAPPROVALASSIGNID = A.FAPPROVALASSIGNID 
                                    WHERE P.FSTATUS='1'  and I.FSTATUS='1' AND P.FCOMPLETETIME>={{ts'{0}'}} and P.FCOMPLETETIME<{{ts'{1}'}}  
                                    ) TA
                                    GROUP BY FRECEIVERID,FOBJECTTYPEID ORDER BY COUNTS"
                        , curMonth.AddMonths(-1).ToString(("yyyy-MM-dd HH:mm:ss"))
                        , curMonth.ToString(("yyyy-MM-dd HH:mm:ss")));

                // Only success is logged here; a KDException is logged and swallowed, so
                // StatisticsUserProcessHis still runs afterwards.
                if (Kingdee.BOS.ServiceHelper.DBServiceHelper.Execute(ctx, insertSql) >= 0)
                {
                    LoggerWithContext.Info(ctx, "UserProcessStatisticsTask", "Statistics From T_WF_PROCINST Successfully");
                }
            }
            catch (KDException ex)
            {
                LoggerWithContext.Error(ctx, "UserProcessStatisticsTask", "Statistics From T_WF_PROCINST", ex);
            }
        }

        /// <summary>
        /// 历史流程统计
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="curMonth"></param>
        private static void StatisticsUserProcessHis(Context ctx, DateTime curMonth)
        {
            try
            {
                // Runs the same count over the history tables and adds separate rows with the same
                // FMONTH. A receiver and object type found in both live and history get two rows,
                // not one summed row.
                var insertSql =
                    string.Format(@"insert into T_BAS_STCUSERPROCESS(FID,FUSERID,FOBJECTTYPEID,FCOUNTS,FMONTH)
                                    select newid(),FRECEIVERID,FOBJECTTYPEID,COUNT(1) AS COUNTS,{{ts'{0}'}} from
                                    (select distinct I.FRECEIVERID,A.FOBJECTTYPEID,P.FPROCINSTID FROM T_WF_PROCINSTHIS P 
                                    INNER JOIN T_WF_ASSIGNHIS S ON S.FPROCINSTID=P.FPROCINSTID
                                    INNER JOIN T_WF_APPROVALASSIGNHIS A ON A.FASSIGNID=S.FASSIGNID
                                    INNER JOIN T_WF_APPROVALITEMHIS I ON I.FAPPROVALASSIGNID = A.FAPPROVALASSIGNID 
                                    WHERE P.FSTATUS='1'  and I.FSTATUS='1' AND P.FCOMPLETETIME>={{ts'{0}'}} and P.FCOMPLETETIME<{{ts'{1}'}} 
                                    ) TA
                                    GROUP BY FRECEIVERID,FOBJECTTYPEID ORDER BY COUNTS"
                        , curMonth.AddMonths(-1).ToString(("yyyy-MM-dd HH:mm:ss"))
                        , curMonth.ToString(("yyyy-MM-dd HH:mm:ss")));

                if (Kingdee.BOS.ServiceHelper.DBServiceHelper.Execute(ctx, insertSql) >= 0)
                {
                    LoggerWithContext.Info(ctx, "UserProcessStatisticsTask", "Statistics From T_WF_PROCINSTHIS Successfully");
                }
            }
            catch (KDException ex)
            {
                LoggerWithContext.Error(ctx, "UserProcessStatisticsTask", "Statistics From T_WF_PROCINSTHIS", ex);
            }
        }
    }
}
