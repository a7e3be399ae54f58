/*
 * Rebuilds per-user online and offline statistics from the login log on a schedule. Run branches
 * on the hour: early-morning runs only try to purge user search data. Later runs set a time
 * window, close stale open logins, and read the window's login rows. They group those rows by
 * user, fill in logout, online, offline and continuous-online hours, and replace the matching
 * slice of the detail table inside one transaction. The window lives in two instance string fields
 * that InitExecuteDuration must set before any query or delete reads them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.BusinessEntity.UserOnline;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Log;
using System.Data;
using System.Transactions;
using Kingdee.BOS.JSON;

namespace Kingdee.BOS.App.LogService
{
    /// <summary>
    /// 用户在线统计任务
    /// </summary>
    public class UserOnlineStatisticsJob : IScheduleService
    {
        /// <summary>
        /// Sets the window from midnight two days ago to tomorrow's midnight, as fixed-width
        /// "yyyy-MM-dd HH:mm:ss" strings. Both the SQL text and the string comparison in
        /// FixUserOnlineDetailsGroup rely on that format.
        /// </summary>
        private void InitExecuteDuration(Context ctx)
        {
            _time_start = DateTime.Today.AddDays(-2).ToString("yyyy-MM-dd HH:mm:ss");
            _time_end = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd HH:mm:ss");
            string key = "UserOnlineStatisticsJob";
            var service = ServiceHelper.GetService<IUserParameterService>();
            var firstExecute = service.Load(ctx, key, -1L, "");

            // Until the "UserOnlineStatisticsJob" parameter holds "1", the window widens to three
            // months; Run saves the flag after the rebuild, so only the first good run backfills.
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(firstExecute) || !StringUtils.EqualsIgnoreCase(firstExecute.ToString(), "1"))
            {
                _time_start = DateTime.Today.AddMonths(-3).ToString("yyyy-MM-dd HH:mm:ss");
                _time_end = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd HH:mm:ss");
            }
            // Called last so the stale-session update uses the window start chosen above,
            // including the three-month start on a first run.
            UpdateUserLoginOutTime(ctx);
        }
        public void Run(Context ctx, Schedule schedule)
        {
            // Hours 0 to 5 only take the purge branch, and DeleteUserSeachInfo itself acts only up
            // to hour 2. So a run from 3:00 to 5:59 does nothing, while hours 6 to 23 rebuild the
            // statistics.
            if (DateTime.Now.Hour <= 5) //凌晨任务
            {
                DeleteUserSeachInfo(ctx);
            }
            else
            {
                // Must come first because SyncUserOnlineDetails reads the window fields set here.
                InitExecuteDuration(ctx);
                SyncUserOnlineDetails(ctx);
                // The backfill counts as done only once the rebuild has gone through.
                ServiceHelper.GetService<IUserParameterService>().Save(ctx, "UserOnlineStatisticsJob", -1L, "1", "", true);
            }

        }

        /// <summary>
        /// Reads, fixes and writes within one transaction. The delete and the bulk insert persist
        /// only if scope.Complete is reached, so an exception before it leaves the stored rows in
        /// place. The exception also propagates to Run, which then skips saving the first-run flag.
        /// </summary>
        private void SyncUserOnlineDetails(Context ctx)
        {
            using (var scope = new KDTransactionScope(TransactionScopeOption.Required))
            {
                // 读取每个用户倒数第二条登录记录
                var dataset_lastLogin = QueryUserLoginTimeLast(ctx);
                ReadUserLoginTimeLast(dataset_lastLogin);

                // 从日志统计表读取登录登出记录
                var dataset = this.QueryUserOnlineDetails(ctx);
                var details = ReadUserOnlineDetails(dataset);
                // 从登录登出记录转成用户在线行为统计记录
                details = this.FixUserOnlineDetails(details);

                var dt = PrepareUserOnlineDetailDataTable();
                BuildUserOnlineDetailDataTable(details, dt);

                // 清理过去同步过的
                this.CleanUserOnlineDetails(ctx);
                // 入库
                this.FillInUserOnlineDetails(ctx, dt);
                scope.Complete();
            }
        }
        /// <summary>
        /// 删除用户搜索信息
        /// </summary>
        /// <param name="ctx"></param>
        private void DeleteUserSeachInfo(Context ctx)
        {
            try
            {
                // Purges only during hours 0 to 2. Any failure is logged with the context and not
                // rethrown, so Run still ends normally.
                if (DateTime.Now.Hour > 2) //凌晨任务
                {
                    return;
                }
                Kingdee.BOS.ServiceHelper.K3BD.UserBehaviorServiceHelper.DeleteSearch(ctx);
            }
            catch(Exception ex)
            {
                Kingdee.BOS.Log.LoggerWithContext.Error(ctx, "BOS", ex.Message, ex);//打印异常信息
            }
        }
        /// <summary>
        /// 增加最大登出时间，防止当前还有在线用户
        /// </summary>
        /// <param name="ctx"></param>
        private void UpdateUserLoginOutTime(Context ctx)
        {
            // Gives each login without a logoff a logoff SESSION_TIMEOUT (20) minutes after login.
            // Only logins after the window start and before midnight of the current system date
            // are touched, so sessions begun today stay open. For example, a login yesterday at
            // 09:10 with no logoff gets 09:30. Failures are logged and swallowed.
            try
            {
                var current = TimeServiceHelper.GetSystemDateTime(ctx);
                var dateEnd = new DateTime(current.Year, current.Month, current.Day);
                var sql = string.Format(@"update T_BAS_USERLOGINSTATISTICS "
                                                                                + "set FLOGOFFTIME=DATEADD(MINUTE,{0},FLOGINTIME) "
                                                                                + "where FLOGOFFTIME is null and FLOGINTIME<to_date('{1}' , 'yyyy-mm-dd hh24:mi:ss') "
                                                                                + "and FLOGINTIME>to_date('{2}' , 'yyyy-mm-dd hh24:mi:ss')"
                                                                          , SESSION_TIMEOUT
                                                                          , dateEnd.ToString("yyyy-MM-dd HH:mm:ss"), _time_start);
                DBUtils.Execute(ctx, sql);
            }
            catch (Exception ex)
            {
                Logger.Error("UpdateUserLoginOutTime:", ex.Message, ex);
            }
            return;
        }
        /// <summary>
        /// Returns each user's second most recent login by numbering rows per user from newest to
        /// oldest. Users with a single login have no row.
        /// </summary>
        private DataSet QueryUserLoginTimeLast(Context ctx)
        {
            string sql = @"SELECT FUSERID, FLOGINTIME FROM
                (
                    SELECT 
                        FUSERID, FLOGINTIME, 
                        ROW_NUMBER() OVER(PARTITION BY FUSERID ORDER BY FLOGINTIME DESC) RID
                    FROM T_BAS_USERLOGINSTATISTICS
                ) T
                WHERE RID = 2";

            return DBUtils.ExecuteDataSet(ctx, sql);
        }
        private DataSet QueryUserOnlineDetails(Context ctx)
        {
            // Selects every login within the window, inclusive at both ends, using ODBC {ts'...'}
            // literals. The left join keeps login rows whose user is missing from the users table,
            // leaving their user columns null.
            string sql = string.Format(
                @"select
                    us.FID,
	                us.FUserId,
                    u.FUserAccount,
	                u.FNAME FUserName, 
	                u.fforbidstatus FIsForbidden, 
	                us.FLOGINTIME, 
	                us.FLOGOFFTIME,
	                u.FAppGroup
                from {0} us 
                left join {1} u on us.fuserid = u.fuserid
                where us.FLOGINTIME between {{ts'{2}'}} and {{ts'{3}'}} "
                , TABLE_USERLOGIN_STATISTICS
                , TABLE_USERS
                , _time_start
                , _time_end
            );
            return DBUtils.ExecuteDataSet(ctx, sql);
        }
        // 读取每个用户的倒数第二次登录时间
        private Dictionary<int, DateTime> ReadUserLoginTimeLast(DataSet dataset)
        {
            Dictionary<int, DateTime> dict = new Dictionary<int, DateTime>();

            // Later rows for the same user id overwrite earlier ones. Rows with an empty user id
            // or login time are skipped.
            foreach (DataRow dr in dataset.Tables[0].Rows)
            {
                if (
                !ObjectUtils.IsNullOrEmptyOrWhiteSpace(dr["FUSERID"]) &&
                !ObjectUtils.IsNullOrEmptyOrWhiteSpace(dr["FLOGINTIME"])
                )
                {
                    dict[Convert.ToInt32(dr["FUSERID"])] = Convert.ToDateTime(dr["FLOGINTIME"]);
                }
            }

            return dict;
        }

        // 读取用户登录登出记录
        private List<UserOnlineDetail> ReadUserOnlineDetails(DataSet dataset)
        {
            List<UserOnlineDetail> details = new List<UserOnlineDetail>();
            foreach (DataRow dr in dataset.Tables[0].Rows)
            {
                // Rows without a login time are dropped. A row whose conversion throws is logged
                // and skipped, so one bad row does not stop the rest.
                try
                {
                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(dr["FLOGINTIME"]))
                    {
                        UserOnlineDetail detail = new UserOnlineDetail
                        {
                            FID = Convert.ToInt64(dr["FID"]),
                            FUserId = Convert.ToInt64(dr["FUserId"]),
                            FUserAccount = ObjectUtils.GetString(dr["FUserAccount"]),
                            FUserName = ObjectUtils.GetString(dr["FUserName"]),
                            FIsForbidden = (ObjectUtils.IsNullOrEmptyOrWhiteSpace(dr["FIsForbidden"]) ? 'B' : Convert.ToChar(dr["FIsForbidden"])),
                            FLoginTime = Convert.ToDateTime(dr["FLOGINTIME"]),
                            FLogoutTime = ObjectUtils.IsNullOrEmptyOrWhiteSpace(dr["FLOGOFFTIME"]) ? (DateTime?)null : Convert.ToDateTime(dr["FLOGOFFTIME"])
                        };
                        // A null app group becomes an empty string, since DBNull's ToString
                        // returns one.
                        detail.FAppGroups = dr["FAppGroup"].ToString();
                        details.Add(detail);
                    }
                }
                catch (Exception ex)
                {
                    // 忽略错误数据
                    Logger.Error("BOS ReadUserOnlineDetails Error:", ex.Message, ex);
                }
            }
            return details;
        }

        /// <summary>
        /// 修正用户在线行为数据
        /// </summary>
        /// <param name="details">用户在线行为数据</param>
        /// <returns>修正后的用户在线行为数据</returns>
        private List<UserOnlineDetail> FixUserOnlineDetails(List<UserOnlineDetail> details)
        {
            List<UserOnlineDetail> details_fixed = new List<UserOnlineDetail>();

            // 按用户分组修正数据
            var userGroups = from detail in details
                             group detail by detail.FUserId into g
                             select g;
            // Each group holds one user, so the neighbour-based fixes below only compare logins of
            // the same user. The output is appended group by group.
            foreach (var g in userGroups)
            {
                FixUserOnlineDetailsGroup(details_fixed, g);
            }

            return details_fixed;
        }
        private void FixUserOnlineDetailsGroup(List<UserOnlineDetail> details_fixed, IGrouping<long, UserOnlineDetail> group)
        {
            // 按登录时间排序
            var orderedGroup = group.OrderByDescending(detail => detail.FLoginTime).ToList();

            #region 修正在线时长和离线时长
            // 修正离线时长
            // 规则：
            //     1.取前一次退出时间和当前登录时间的时间差（当退出时间非空时）
            //     2.时间差存在负数时置0
            DateTime? nextLoginTime = null;

            // Walks newest to oldest. FixUserOnlineDetail returns the current login time, which
            // becomes the next login for the older record. The newest record therefore gets no
            // next login and keeps a null logout if it has none.
            foreach (var detail in orderedGroup)
            {
                nextLoginTime = FixUserOnlineDetail(nextLoginTime, detail);
            }
            // Runs after the logout fixes because the span merge needs the filled-in logout times.
            // It reorders its own list by logout but changes the same record objects.
            FixUserOnlineDetail(orderedGroup);

            // 修正离线时间
            DateTime? lastLogoutTime = null;
            DateTime? lastLoginTime = null;

            // Walks oldest to newest (index Count-1 down to 0), so each record is paired with the
            // login and logout of the record just before it. The oldest record gets no previous
            // login and no offline duration.
            for (int i = orderedGroup.Count; i > 0; i--)
            {
                var detail = orderedGroup[i - 1];
                FixUserOfflineDetail(ref lastLoginTime, ref lastLogoutTime, detail);
            }
            // Keeps only logins at least one day after the window start; the first day is loaded
            // only as neighbours for the fixes above. The plain string comparison works because
            // both sides use the same fixed-width format. With a start at midnight two days ago,
            // logins from yesterday 00:00 on are kept, the same lower bound CleanUserOnlineDetails
            // deletes from.
            details_fixed.AddRange(orderedGroup.Where(d => d.FLoginTime.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss").CompareTo(_time_start) >= 0));
            #endregion
        }
        private void FixUserOfflineDetail(ref DateTime? lastLoginTime, ref DateTime? lastLogoutTime, UserOnlineDetail detail)
        {
            // The previous login of this user among the loaded rows, null for the oldest one.
            detail.FLoginTimeLast = lastLoginTime;
            if (lastLogoutTime != null)
            {
                // Offline hours are this login minus the previous logout, e.g. a logout at 12:00
                // and a login at 13:30 give 1.5. Overlapping sessions would give a negative value,
                // which is clamped to 0.
                detail.FOfflineDuration = (detail.FLoginTime - lastLogoutTime.Value).TotalSeconds / 3600.0;
                if (detail.FOfflineDuration < 0) detail.FOfflineDuration = 0;
            }

            // 更新上一次登录、退出记录
            lastLoginTime = detail.FLoginTime;
            // A null logout carries forward, so the following record then gets no offline
            // duration.
            lastLogoutTime = detail.FLogoutTime;
        }
        /// <summary>
        /// Merges a user's overlapping sessions into continuous spans and stores each span's length
        /// in hours on the record with the latest logout in it. Records are scanned by logout,
        /// newest first, with null logouts sorted last. A span absorbs each record whose logout is
        /// not before the span's begin, pulling begin back to an earlier login. Example: A
        /// 09:00–10:00, B 09:30–09:50 and C 08:00–08:40 give A 1.0 (B merged) and C about 0.67.
        /// </summary>
        private void FixUserOnlineDetail(List<UserOnlineDetail> details)
        {
            try
            {
                // Reassigns only the local list; the caller's list stays ordered by login.
                details = details.OrderByDescending(detail => detail.FLogoutTime).ToList();
                List<UserOnlineDetail> result = new List<UserOnlineDetail>();
                UserOnlineDetail firstDetail = null;
                DateTime? endTime = null;
                DateTime? beginTime = null;
                var count = details.Count();
                bool needLast = true;
                for (var i = 0; i < count; i++)
                {
                    var detail = details[i];
                    if (firstDetail == null)
                    {
                        firstDetail = detail;
                        endTime = detail.FLogoutTime;
                        beginTime = detail.FLoginTime;
                        if (endTime == null)
                        {
                            // A span whose first record has no logout ends SESSION_TIMEOUT minutes
                            // after its login.
                            endTime = detail.FLoginTime.AddMinutes(SESSION_TIMEOUT);
                        }
                    }
                    else
                    {
                        // Comparisons with a null logout are false, so a record without a logout
                        // falls through both branches and closes the current span.
                        if (detail.FLogoutTime >= beginTime)
                        {
                            if (detail.FLoginTime <= beginTime)
                            {
                                beginTime = detail.FLoginTime;
                            }
                            continue;
                        }
                        else if (detail.FLogoutTime >= endTime)
                        {
                            endTime = detail.FLogoutTime;
                            continue;
                        }

                        // The record ended before the span began, so the span is closed on the
                        // record that opened it, and this record opens the next span.
                        firstDetail.FContinueOnlineDuration = (endTime.Value - beginTime.Value).TotalSeconds / 3600.0;
                        firstDetail.FConLoginTime = beginTime;
                        firstDetail.FConLogoutTime = endTime;
                        result.Add(firstDetail);

                        endTime = detail.FLogoutTime;
                        beginTime = detail.FLoginTime;
                        firstDetail = detail;

                        // If the final record opens a span with no logout, needLast turns false so
                        // no end is read from a null value after the loop.
                        if (i == count - 1 && endTime == null)
                        {
                            needLast = false;
                        }
                    }                   
                }

                if (firstDetail != null)
                {
                    if (needLast)
                    {
                        firstDetail.FContinueOnlineDuration = (endTime.Value - beginTime.Value).TotalSeconds / 3600.0;
                        firstDetail.FConLoginTime = beginTime;
                        firstDetail.FConLogoutTime = endTime;
                        result.Add(firstDetail);
                    }
                }

                foreach (var item in result)
                {
                    var record = details.FirstOrDefault(a => a.FID == item.FID);
                    record.FContinueOnlineDuration = item.FContinueOnlineDuration;
                }

            }
            catch(Exception ex)
            {
                // Errors are logged and swallowed. Spans closed before the error keep their values
                // on the shared records.
                Logger.Error("FixUserOnlineDetail:", ex.Message, ex);
            }
        }
        /// <summary>
        /// Fills in the date, a missing logout and online hours for one record, given the login
        /// time of the same user's next record (null for the newest). It returns this login time
        /// for the caller to pass on to the older record.
        /// </summary>
        private DateTime? FixUserOnlineDetail(DateTime? nextLoginTime, UserOnlineDetail detail)
        {
            detail.FDate = detail.FLoginTime.Date;

            // 无登出时间
            // 规则：取下一次登录时间，当下一次登录时间与此次登录时间相差小于20分钟时，以下一次登录时间为退出时间；否则按固定时常（20分钟）计算。
            if (detail.FLogoutTime == null && nextLoginTime != null)
            {
                TimeSpan ts = (nextLoginTime.Value - detail.FLoginTime);
                // Example with the 20-minute timeout: login 10:00 and next login 10:15 give a
                // logout of 10:15, while next login 11:00 gives 10:20. A gap of exactly 20 minutes
                // still takes the next login.
                if (ts.TotalMinutes <= SESSION_TIMEOUT)
                {
                    detail.FLogoutTime = nextLoginTime;
                }
                else
                {
                    detail.FLogoutTime = detail.FLoginTime.AddMinutes(SESSION_TIMEOUT);
                }
            }
            // 登出时间早于登录时间
            if (detail.FLogoutTime != null)
            {
                // 登出时间早于登录时间
                //     将登出时间改为登录时间
                if (detail.FLogoutTime < detail.FLoginTime)
                {
                    detail.FLogoutTime = detail.FLoginTime;
                }
            }
            if (detail.FLogoutTime != null)
            {
                // Online hours are logout minus login, e.g. 09:00 to 10:30 gives 1.5. A record
                // still without a logout is left unchanged here.
                detail.FOnlineDuration = (detail.FLogoutTime.Value - detail.FLoginTime).TotalSeconds / 3600.0;
                if (detail.FOnlineDuration < 0) detail.FOnlineDuration = 0;
            }

            return detail.FLoginTime;
        }

        // 生成用户在线行为统计数据DataTable
        private DataTable PrepareUserOnlineDetailDataTable()
        {

            // Builds an empty in-memory table named after the detail table, one column per stored
            // field. The decimal columns receive the durations computed above.
            return new DataTable(TABLE_USERONLINE_DETAIL)
            {
                Columns =
                        {
                            new DataColumn("FID"                   , typeof(Int64)),
                            new DataColumn("FUSERID"               , typeof(Int64)),
                            new DataColumn("FUSERACCOUNT"          , typeof(string)),
                            new DataColumn("FUSERNAME"             , typeof(string)),
                            new DataColumn("FISFORBIDDEN"          , typeof(char)),
                            new DataColumn("FDATE"                 , typeof(DateTime)),
                            new DataColumn("FLOGINTIME"            , typeof(DateTime)),
                            new DataColumn("FLOGOUTTIME"           , typeof(DateTime)),
                            new DataColumn("FLOGINTIMELAST"        , typeof(DateTime)),
                            new DataColumn("FONLINEDURATION"       , typeof(decimal)),
                            new DataColumn("FOFFLINEDURATION"      , typeof(decimal)),
                            new DataColumn("FAPPGROUPS", typeof(string)),
                            new DataColumn("FCONTINUEDURATION", typeof(decimal)),
                        }
            };
        }
        private void BuildUserOnlineDetailDataTable(List<UserOnlineDetail> details, DataTable dt)
        {
            foreach (var detail in details)
            {
                DataRow dr = dt.NewRow();
                dr["FID"] = detail.FID;
                dr["FUSERID"] = detail.FUserId;
                dr["FUSERACCOUNT"] = detail.FUserAccount;
                dr["FUSERNAME"] = detail.FUserName;
                dr["FISFORBIDDEN"] = detail.FIsForbidden;
                dr["FDATE"] = detail.FDate;
                dr["FLOGINTIME"] = detail.FLoginTime;
                // Null times are written as DBNull so the insert stores database nulls.
                if (detail.FLogoutTime != null) dr["FLOGOUTTIME"] = detail.FLogoutTime;
                else dr["FLOGOUTTIME"] = DBNull.Value;
                if (detail.FLoginTimeLast != null) dr["FLOGINTIMELAST"] = detail.FLoginTimeLast;
                else dr["FLOGINTIMELAST"] = DBNull.Value;
                dr["FONLINEDURATION"] = detail.FOnlineDuration;
                dr["FOFFLINEDURATION"] = detail.FOfflineDuration;
                dr["FAPPGROUPS"] = detail.FAppGroups;
                dr["FCONTINUEDURATION"] = detail.FContinueOnlineDuration;
                dt.Rows.Add(dr);
            }
        }

        // 清除已存在的数据
        private void CleanUserOnlineDetails(Context ctx)
        {
            // Deletes from one day after the window start to the window end, the same lower bound
            // kept by the filter in FixUserOnlineDetailsGroup, so the rebuilt rows take the place
            // of the stored ones. With a start at midnight two days ago, this covers yesterday
            // 00:00 to tomorrow 00:00.
            string time = Convert.ToDateTime(_time_start).AddDays(1).ToString("yyyy-MM-dd HH:mm:ss");
            string sql = string.Format("delete from {0} where FLoginTime between {{ts'{1}'}} and {{ts'{2}'}}", TABLE_USERONLINE_DETAIL, time, _time_end);
            DBUtils.Execute(ctx, sql);
        }
        // 入库
        private void FillInUserOnlineDetails(Context ctx, DataTable dt)
        {
            string sql = string.Format(@" insert into {0}
                    (FID, FUSERID, FUSERNAME, FISFORBIDDEN, FDATE, FLOGINTIME, FLOGOUTTIME, FLOGINTIMELAST, FONLINEDURATION, FOFFLINEDURATION, FAPPGROUPS,FCONTINUEDURATION) 
                    values
                    (@FID, @FUSERID, @FUSERNAME, @FISFORBIDDEN, @FDATE, @FLOGINTIME, @FLOGOUTTIME, @FLOGINTIMELAST, @FONLINEDURATION, @FOFFLINEDURATION, @FAPPGROUPS,@FCONTINUEDURATION) "
                                                        , TABLE_USERONLINE_DETAIL
            );
            // Runs inside the transaction scope opened by SyncUserOnlineDetails, after the delete
            // above.
            DBUtils.BulkInserts(ctx, sql, "", dt);
        }

        /// <summary>
        /// Window bounds in "yyyy-MM-dd HH:mm:ss" form, empty until InitExecuteDuration sets them.
        /// Every query, the delete and the keep filter read them.
        /// </summary>
        private string _time_start = string.Empty;
        private string _time_end = string.Empty;
        // 会话超时时间
        private const int SESSION_TIMEOUT = 20;
        // 登录统计表
        private const string TABLE_USERLOGIN_STATISTICS = "T_BAS_USERLOGINSTATISTICS";
        // 用户表
        private const string TABLE_USERS = "T_SEC_USER";
        // 用户在线行为统计表
        private const string TABLE_USERONLINE_DETAIL = "T_BAS_USERONLINEDETAIL";
    }

    internal delegate JSONObject GetSendInfo(Context ctx);
}
