/*
 * Turns the operation log into usage counts per user and object type. Each run deletes and
 * rebuilds yesterday's daily rows from T_BAS_OPERATELOG. On the configured month-start day it also
 * rebuilds last month's totals from the daily rows, fills in each total's growth against the month
 * before, and prunes old daily rows. Every step takes its date bounds from DateTime.Today. Each
 * insert is preceded by a delete of the same date, so a rerun on the same day replaces rows
 * instead of doubling them.
 */
using Kingdee.BOS.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Log;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Orm.Utils;
using Kingdee.BOS;
 

namespace Kingdee.BOS.App.LogService.LocalData
{
    internal class OperativeTrackFromLogTask : AbstractLocalDataStatisticsTask
    {
        public override void StartStatistics(Context ctx, Schedule schedule)
        {
            ClearOperativeTrackYesterday(ctx); //先清除前一天的数据

            // The daily collection runs before the month check, so on the month-start day
            // yesterday's counts are already in T_BAS_OPERATIVETRACK when the monthly sum reads
            // them.
            CollectOperativeTrack(ctx);

            // ParameterFormId holds comma-separated key:value pairs such as MonthStart:05. The key
            // is the text before the first colon and the value is the text after the last one. A
            // repeated key makes ToDictionary throw, and the base Run logs that exception.
            string[] paras = schedule.ParameterFormId.Split(',');
            Dictionary<string, string> paraDic = paras.ToDictionary(s => s.Split(':').FirstOrDefault(), s => s.Split(':').LastOrDefault());
            string monthStartDay = "03";
            // TryGetValue sets monthStartDay to null when the key is missing, so the default has
            // to be assigned again.
            if (!paraDic.TryGetValue("MonthStart", out monthStartDay))
            {
                monthStartDay = "03";
            }

            DateTime fexecuteDay = DateTime.Today;
            // Today's full date is compared with this year-month plus monthStartDay, so the test
            // holds only when today's day of the month equals that value. With the default 03 it
            // fires on the third. The value must be two digits, because 3 never equals a two-digit
            // day.
            if (fexecuteDay.ToString("yyyyMMdd") == DateTime.Today.ToString("yyyyMM") + monthStartDay)  //月初进行上月统计
            {
                ClearOperativeTrackLastMonth(ctx);

                CollectOperativeTrackMonth(ctx);

                // With monthCounts 2, daily rows dated before the first of the month two months
                // back are removed. Monthly totals live in T_BAS_OPERATIVETRACKMONTH and are
                // untouched.
                DeleteOperativeTrack(ctx, 2);
            }

        }

        private void ClearOperativeTrackYesterday(Context ctx)
        {
            // CollectOperativeTrack stamps its rows with yesterday at midnight, so this
            // exact-match delete clears the rows an earlier run wrote for that day. Doubled braces
            // in the interpolated string emit the ODBC {ts'...'} timestamp literal.
            string sqlM = $@"delete from T_BAS_OPERATIVETRACK where FDATE={{ts'{DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss")}'}} ";
            DBServiceHelper.Execute(ctx, sqlM);
        }

        private void CollectOperativeTrack(Context ctx)
        {
            try
            {
                DateTime fexecuteDay = DateTime.Today.AddDays(-1);  //执行日期为前一天
                DateTime today = DateTime.Today;  //结束时间为今天零点

                // Counts log entries per user and object type from yesterday 00:00 up to, but not
                // including, today 00:00. Blank and BOS_MainConsole object types are skipped.
                string sqlM = $@"insert into T_BAS_OPERATIVETRACK (FID,FUSERID,FOBJECTTYPEID,FCOUNTS,FDATE) 
                                        select newid(),fuserid,fobjecttypeid,count(1) as fcounts,{{ts'{fexecuteDay.ToString("yyyy-MM-dd HH:mm:ss")}'}}
                                        from T_BAS_OPERATELOG where fobjecttypeid <> ' ' and fobjecttypeid <> 'BOS_MainConsole' 
                                        and fdatetime>={{ts'{fexecuteDay.ToString("yyyy-MM-dd HH:mm:ss")}'}} and fdatetime<{{ts'{today.ToString("yyyy-MM-dd HH:mm:ss")}'}}
                                        group by fuserid,fobjecttypeid order by fcounts desc";
                // Any non-negative result is logged as success. A KDException is logged and not
                // rethrown, so StartStatistics goes on to its next step.
                if (DBServiceHelper.Execute(ctx, sqlM) >= 0)
                {
                    LoggerWithContext.Info(ctx, "OperativeTrackFromLogTask", $"Run: OperativeTrack Insert Successfully");
                }
            }
            catch (KDException ex)
            {
                LoggerWithContext.Error(ctx, "OperativeTrackFromLogTask", "OperativeTrack Insert", ex);
            }
        }

        private void ClearOperativeTrackLastMonth(Context ctx)
        {
            DateTime fexecuteMonth = DateTime.ParseExact(DateTime.Today.ToString("yyyyMM") + "01", "yyyyMMdd", System.Globalization.CultureInfo.CurrentCulture);

            string sqlM = $"delete from T_BAS_OPERATIVETRACKMONTH where FMONTH={{ts'{fexecuteMonth.AddMonths(-1).ToString("yyyy-MM-dd HH:mm:ss")}'}}";
            DBServiceHelper.Execute(ctx, sqlM);
        }

        private static void CollectOperativeTrackMonth(Context ctx)
        {
            try
            {
                DateTime thisMonth = DateTime.ParseExact(DateTime.Today.ToString("yyyyMM") + "01", "yyyyMMdd", System.Globalization.CultureInfo.CurrentCulture);
                DateTime preMonth = thisMonth.AddMonths(-1);

                // Sums the daily counts dated from the first of last month up to the first of this
                // month, and stamps each total with last month's first day. Run in June, for
                // example, it totals May 1 through May 31.
                string sqlM = $@"insert into T_BAS_OPERATIVETRACKMONTH (FID,FUSERID,FOBJECTTYPEID,FCOUNTS,FMONTH) 
                                            select newid(), FUSERID,FOBJECTTYPEID,sum(fcounts) as counts,{{ts'{preMonth.ToString("yyyy-MM-dd HH:mm:ss")}'}} 
                                            from t_bas_operativetrack where fdate>={{ts'{preMonth.ToString("yyyy-MM-dd HH:mm:ss")}'}} and fdate<{{ts'{thisMonth.ToString("yyyy-MM-dd HH:mm:ss")}'}} group by FUSERID,FOBJECTTYPEID";
                if (DBServiceHelper.Execute(ctx, sqlM) >= 0)
                {
                    LoggerWithContext.Info(ctx, "OperativeTrackFromLogTask", $"Run: OperativeTrackMonth Insert Successfully");

                    // Growth reads the rows just inserted, so it runs only after the insert
                    // returns a non-negative result.
                    UpdateOperativeTrackMonthGrowth(ctx);
                }
            }
            catch (KDException ex)
            {
                LoggerWithContext.Error(ctx, "OperativeTrackFromLogTask", "OperativeTrackMonth Insert", ex);
            }
        }

        private static void UpdateOperativeTrackMonthGrowth(Context ctx)
        {
            try
            {
                DateTime thisMonth = DateTime.ParseExact(DateTime.Today.ToString("yyyyMM") + "01", "yyyyMMdd", System.Globalization.CultureInfo.CurrentCulture);
                DateTime preMonth = thisMonth.AddMonths(-1);

                string sqlM = "";
                // Other database types leave sqlM empty, and then nothing is executed.
                if (ctx.DatabaseType == DatabaseType.MS_SQL_Server)
                {
                    // Sets each of last month's rows to its percentage change from the row for the
                    // same user and object type one month earlier: (current − previous) × 100 /
                    // previous. For example, 150 after 100 gives 50. A row with no earlier match,
                    // or with an earlier count of 0, gets null.
                    sqlM = $@"/*dialect*/ update T_a set T_a.fgrowth= 
                            case when T_b.Fcounts is not null and T_b.FCOUNTS > 0 
                            then cast((T_a.FCOUNTS-T_b.Fcounts)*100 as float)/T_b.fcounts 
                            else null end  
                            from (select * from T_BAS_OPERATIVETRACKMONTH 
                            where fmonth='{preMonth.ToString("yyyy-MM-dd HH:mm:ss")}') T_a 
                            left join (select * from T_BAS_OPERATIVETRACKMONTH 
                            where fmonth='{preMonth.AddMonths(-1).ToString("yyyy-MM-dd HH:mm:ss")}') T_b 
                            on T_a.FUSERID=T_b.FUSERID and T_a.FOBJECTTYPEID=T_b.FOBJECTTYPEID ";
                }
                else if (ctx.DatabaseType == DatabaseType.Oracle || ctx.DatabaseType == DatabaseType.DM || ctx.DatabaseType == DatabaseType.HighGo)
                {
                    // The same calculation written as a correlated subquery. A row with no earlier
                    // match gets null because the subquery returns nothing, and the outer WHERE
                    // limits the update to last month's rows.
                    sqlM = $@"/*dialect*/ update T_BAS_OPERATIVETRACKMONTH T_a set (T_a.fgrowth) = 
                            (select case when T_b.Fcounts is not null and T_b.FCOUNTS > 0 
                            then (TO_BINARY_DOUBLE(T_a.FCOUNTS-T_b.Fcounts)*100)/T_b.fcounts 
                            else null end  
                            from (select * from T_BAS_OPERATIVETRACKMONTH 
                            where fmonth=TO_DATE('{preMonth.AddMonths(-1).ToString("yyyy-MM-dd HH:mm:ss")}', 'YYYY-MM-DD HH24:MI:SS')) T_b 
                            where T_a.fmonth= TO_DATE('{preMonth.ToString("yyyy-MM-dd HH:mm:ss")}','YYYY-MM-DD HH24:MI:SS')
                            and T_a.FUSERID=T_b.FUSERID and T_a.FOBJECTTYPEID=T_b.FOBJECTTYPEID)
                             where  T_a.fmonth=TO_DATE('{preMonth.ToString("yyyy-MM-dd HH:mm:ss")}','YYYY-MM-DD HH24:MI:SS')";
                }

                if (!string.IsNullOrEmpty(sqlM) && DBServiceHelper.Execute(ctx, sqlM) >= 0)
                {
                    LoggerWithContext.Info(ctx, "OperativeTrackFromLogTask", $"Run: OperativeTrackMonth Update Growth Successfully");
                }
            }
            catch (KDException ex)
            {
                LoggerWithContext.Error(ctx, "OperativeTrackFromLogTask", "OperativeTrackMonth Update Growth", ex);
            }
        }

        /// <summary>
        /// The cutoff is the first of the current month minus monthCounts months, passed as a
        /// parameter. With the default of 3, rows dated before the first of the month three months
        /// back are deleted.
        /// </summary>
        private void DeleteOperativeTrack(Context ctx, int monthCounts = 3)
        {
            try
            {
                DateTime thisMonth = DateTime.ParseExact(DateTime.Today.ToString("yyyyMM") + "01", "yyyyMMdd", System.Globalization.CultureInfo.CurrentCulture);

                string sqlM = $"delete from T_BAS_OPERATIVETRACK where FDATE<@fdate";
                List<SqlParam> pars = new List<SqlParam>();
                pars.Add(new SqlParam("@fdate", KDDbType.DateTime, thisMonth.AddMonths(-monthCounts)));
                if (DBServiceHelper.Execute(ctx, sqlM, pars) >= 0)
                {
                    LoggerWithContext.Info(ctx, "OperativeTrackFromLogTask", $"Run: OperativeTrack({monthCounts} months data) Delete Successfully");
                }
            }
            catch (KDException ex)
            {
                LoggerWithContext.Error(ctx, "OperativeTrackFromLogTask", "OperativeTrack(3 months data) Delete", ex);
            }
        }
    }
}
