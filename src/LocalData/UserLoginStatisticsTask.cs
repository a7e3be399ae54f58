/*
 * On the configured month-start day, builds last month's login report with one row per user. It
 * counts each user's requests, reads that user's raw sessions and folds them into a
 * UserLoginMonthRep, replaces last month's rows in T_BAS_USERLOGINMONTH with a bulk insert, and
 * prunes old sessions. A login day runs from 06:00 to 05:59:59, so both queries cover 06:00 on the
 * first of last month up to 06:00 on the first of this month. On any other day nothing happens.
 */
using Kingdee.BOS.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Log;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS;

namespace Kingdee.BOS.App.LogService.LocalData
{
    internal class UserLoginStatisticsTask : AbstractLocalDataStatisticsTask
    {
        /// <summary>
        /// End of a login day. The search for the earliest login time starts from this time on the
        /// first of the current month.
        /// </summary>
        private const string CYCLEEND = "05:59:59";

        public override void StartStatistics(Context ctx, Schedule schedule)
        {
            
            // Parameters are parsed as comma-separated key:value pairs, and MonthStart defaults to
            // 03. A miss leaves null in monthStartDay, which is why the default is assigned again.
            string[] paras = schedule.ParameterFormId.Split(',');
            Dictionary<string, string> paraDic = paras.ToDictionary(s => s.Split(':').FirstOrDefault(), s => s.Split(':').LastOrDefault());
            string monthStartDay = "03";
            if (!paraDic.TryGetValue("MonthStart", out monthStartDay))
            {
                monthStartDay = "03";
            }

            DateTime fexecuteDay = DateTime.Today;
            // Holds only when today's day of the month equals the two-digit MonthStart value.
            if (fexecuteDay.ToString("yyyyMMdd") == DateTime.Today.ToString("yyyyMM") + monthStartDay)  //月初进行上月统计
            {
                DateTime curMonth = DateTime.ParseExact(DateTime.Today.ToString("yyyyMM") + "01", "yyyyMMdd", System.Globalization.CultureInfo.CurrentCulture);
                // Request counts are loaded first so that the fill can copy each user's count onto
                // that user's report row.
                Dictionary<long, int> dicTopCounts = QueryTopCounts(ctx, curMonth);  //查询上月主动请求统计量
                List<UserLoginMonthRep> repItems = new List<UserLoginMonthRep>();
                FillUserLoginMonthReport(ctx, curMonth, dicTopCounts, repItems);  //统计上月登录数据

                // The delete runs after the fill; a failed fill or request count ends the run
                // here, so last month's rows stay as they were.
                ClearLastMonthData(ctx, curMonth);  //清除上月已有的统计结果

                InsertUserLoginMonthReport(ctx, repItems);  //批量插入统计结果

                // Raw sessions before the first of the month two months back are deleted. The
                // window just reported starts after that cutoff.
                DeleteUserLoginStatistics(ctx, 2);  //删除两个月以前的登录记录

       
            }

        }

        private void ClearLastMonthData(Context ctx, DateTime curMonth)
        {
            string sqlM = $"delete from T_BAS_USERLOGINMONTH where FMONTH={{ts'{curMonth.AddMonths(-1).ToString("yyyy-MM-dd HH:mm:ss")}'}}";
            DBServiceHelper.Execute(ctx, sqlM);
        }

        private void FillUserLoginMonthReport(Context ctx, DateTime curMonth, Dictionary<long, int> dicTopCounts, List<UserLoginMonthRep> repItems)
        {
            try
            {
                DateTime preMonth = curMonth.AddMonths(-1);
                string sqlM = $"select FUSERID, FLOGINTIME,FLOGOFFTIME from T_BAS_USERLOGINSTATISTICS where FLOGINTIME>={{ts'{preMonth.AddHours(6).ToString("yyyy-MM-dd HH:mm:ss")}'}} and FLOGINTIME<{{ts'{curMonth.AddHours(6).ToString("yyyy-MM-dd HH:mm:ss")}'}} ";

                DataSet ds = DBServiceHelper.ExecuteDataSet(ctx, sqlM);
                // Round-trips the DataTable through JSON to get a JArray of row objects. A null
                // logoff time becomes a JSON null whose ToString() is empty, which the whitespace
                // check below relies on.
                JArray jArray = (JArray)JsonConvert.DeserializeObject(JsonConvert.SerializeObject(ds.Tables[0]));

                // Produces one report row per distinct FUSERID. A user who has request counts but
                // no sessions in the window gets no row.
                var groups = jArray.GroupBy(r => r["FUSERID"]);
                foreach (var userRows in groups)
                {
                    UserLoginMonthRep rep = new UserLoginMonthRep();
                    repItems.Add(rep);
                    rep.FMONTH = preMonth;

                    HashSet<string> daysHashSet = new HashSet<string>();
                    double duration = 0;
                    // Shifted back six hours, this start reads 23:59:59, the latest time in a
                    // login day. Any session therefore replaces it, except one that starts exactly
                    // at 05:59:59.
                    DateTime earListTime = DateTime.ParseExact(curMonth.ToString("yyyy-MM-dd") + " " + CYCLEEND, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture);

                    foreach (var r in userRows)
                    {
                        rep.FUSERID = Convert.ToInt64(r["FUSERID"].ToString());
                        DateTime tempStart = Convert.ToDateTime(r["FLOGINTIME"].ToString());
                        // Login days are counted by the 6 a.m. cycle, so a 02:00 login counts
                        // toward the day before.
                        daysHashSet.Add(tempStart.AddHours(-6).ToString("yyyyMMdd"));
                        if (!string.IsNullOrWhiteSpace(r["FLOGOFFTIME"].ToString()))
                        {
                            DateTime tempEnd = Convert.ToDateTime(r["FLOGOFFTIME"].ToString());
                            // A session with no logoff, or whose logoff comes before the login,
                            // adds nothing to the duration.
                            if (tempEnd >= tempStart)
                            {
                                duration = duration + (tempEnd - tempStart).TotalMinutes;
                            }
                        }
                        // Compares only the time of day, with both times shifted back six hours
                        // and read as HHmmss integers. For example, 07:10 becomes 011000 and beats
                        // 08:30 at 023000, while 01:00 becomes 190000 and counts as late in the
                        // day.
                        if (Convert.ToInt32(earListTime.AddHours(-6).ToString("HHmmss")) > Convert.ToInt32(tempStart.AddHours(-6).ToString("HHmmss")))
                        {
                            earListTime = tempStart;
                        }
                    }

                    rep.FLOGINDAYS = daysHashSet.Count;
                    // Minutes are summed and rounded up to whole hours, so 90 minutes gives 2.
                    rep.FTOTALDURATION = (int)Math.Ceiling(duration/(60)); 
                    rep.FEARLISTTIME = earListTime;

                    // A user with no request rows keeps the constructor's 0.
                    if (dicTopCounts.Keys.Contains(rep.FUSERID))
                    {
                         rep.FTOPCOUNTS = dicTopCounts[rep.FUSERID];
                      }

                }

            }
            catch (KDException ex)
            {
                LoggerWithContext.Error(ctx, "UserLoginStatisticsTask", "UserLoginMonthReport Fill In Failed", ex);
                throw;
            }
        }

        private void InsertUserLoginMonthReport(Context ctx, List<UserLoginMonthRep> repItems)
        {
            try
            {
                if (repItems.Count > 0)
                {
                    // Reserves one sequence ID per item for FID. An empty list skips both the
                    // sequence call and the insert.
                    int[] fids= DBServiceHelper.GetSequenceInt32(ctx, "T_BAS_USERLOGINMONTH", repItems.Count);
                    DataTable dt = repItems.FirstOrDefault().ConvertToDataTable(repItems, fids);
                    DBUtils.BulkInserts(ctx, dt);
                }

            }
            catch (KDException ex)
            {
                // Only logged, so DeleteUserLoginStatistics still runs afterwards.
                LoggerWithContext.Error(ctx, "UserLoginStatisticsTask", "UserLoginMonthReport BulkInsert Failed", ex);
            }
        }

        private Dictionary<long, int> QueryTopCounts(Context ctx, DateTime curMonth)
        {
            Dictionary<long, int> dicTop = new Dictionary<long, int>();

            try
            {
                DateTime preMonth = curMonth.AddMonths(-1);
                // Counts request rows per user over the same 06:00-to-06:00 window as the session
                // query.
                string sqlM = $"select FUSERID, count(1) as counts from T_BAS_USERLOGINTOP where FLOGINTIME >={{ts'{preMonth.AddHours(6).ToString("yyyy-MM-dd HH:mm:ss")}'}} and FLOGINTIME<{{ts'{curMonth.AddHours(6).ToString("yyyy-MM-dd HH:mm:ss")}'}} group by FUSERID ";

                List<DynamicObject> lstM = DBServiceHelper.ExecuteDynamicObject(ctx, sqlM).ToList();
                foreach (DynamicObject r in lstM)
                {
                    dicTop[Convert.ToInt64(r["FUSERID"])] = Convert.ToInt32(r["counts"]);
                }
            }
            catch (KDException ex)
            {
                LoggerWithContext.Error(ctx, "UserLoginStatisticsTask", "TopCounts Query Failed", ex);
                throw;
            }

            return dicTop;
        }

        private void DeleteUserLoginStatistics(Context ctx, int monthCounts)
        {
            try
            {
                DateTime curMonth = DateTime.ParseExact(DateTime.Today.ToString("yyyyMM") + "01", "yyyyMMdd", System.Globalization.CultureInfo.CurrentCulture);

                // The cutoff is the first of the current month minus monthCounts months.
                string sqlM = $"delete from T_BAS_USERLOGINSTATISTICS where FLOGINTIME < {{ts'{curMonth.AddMonths(-monthCounts).ToString("yyyy-MM-dd HH:mm:ss")}'}} ";
                DBServiceHelper.Execute(ctx, sqlM);
            }
            catch (KDException ex)
            {
                LoggerWithContext.Error(ctx, "UserLoginStatisticsTask", "UserLoginStatistics Delete Failed", ex);
            }
        }
    }
}
