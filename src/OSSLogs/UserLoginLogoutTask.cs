/*
 * Uploads login sessions from T_BAS_USERLOGINSTATISTICS whose login time falls between the start
 * of the day before yesterday and the end of today, with the user's passport id joined in. Each
 * row becomes a UserLoginLogoutLog with times formatted as yyyyMMddHHmmss. Logs are sent in
 * batches of at most 101.
 */
using Kingdee.BOS.BusinessEntity.OSS.Enums;
using Kingdee.BOS.BusinessEntity.OSS.LogModel;
using Kingdee.BOS.Contracts.OSS;
using Kingdee.BOS.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.App.Data;

namespace Kingdee.BOS.App.LogService.OSSLogs
{
    /// <summary>
    /// 统计用户登录登出
    /// </summary>
    internal class UserLoginLogoutTask : IOSSLogUploadTask
    {
        /// <summary>
        /// 统计前天至今的数据
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="schedule"></param>
        public void Run(Context ctx, BOS.Core.Schedule schedule)
        {


            PutStatisticData(ctx);
        }

        private void PutStatisticData(Context ctx)
        {
            const int LOGITEM = 1;

            IOSLogService logService = Contracts.ServiceFactory.GetService<IOSLogService>(ctx);

            if (!logService.IsOpen(ctx, LogType.UserLoginLogout, LOGITEM)) { return; }

            // For example, a run at 10:00 on day 10 selects FLOGINTIME >= day 8 00:00:00 and < day
            // 11 00:00:00, three whole days, so consecutive daily runs can send a session more
            // than once. Braces are doubled because string.Format treats them as placeholders.
            string sql = string.Format(@" select 
                    us.FID, 
                    su.FKDPASSPORTID, 
                    us.FUSERID, 
                    us.FLOGINTIME, 
                    us.FLOGOFFTIME, 
                    us.FORGID, 
                    us.FIP 
                from T_BAS_USERLOGINSTATISTICS us 
                    left join T_SEC_USER su on us.FUSERID = su.FUSERID 
                where 
                    us.FLOGINTIME >= {{ts'{0}'}} 
                    and us.FLOGINTIME < {{ts'{1}'}} ", System.DateTime.Today.AddDays(-2).ToString("yyyy-MM-dd HH:mm:ss"), DateTime.Today.AddDays(1).ToString("yyyy-MM-dd HH:mm:ss"));

            var paramList = new List<BaseLogInfo>();

            using (var reader = DBUtils.ExecuteReader(ctx, sql))
            {
                while (reader.Read())
                {
                    var log = new UserLoginLogoutLog(LOGITEM);
                    log.ID = Convert.ToInt32(reader["FID"]);//int	        Y	            表记录ID，主键
                    log.KDPassportId = reader["FKDPASSPORTID"].ToString();//	nvarchar	  Y	            用户的户KDPassportId
                    log.UserId = Convert.ToInt64(reader["FUSERID"]);//bigint Y		  用户ID
                    log.LoginTime = Convert.ToDateTime(reader["FLOGINTIME"]).ToString("yyyyMMddHHmmss");//char	            N	            登录时间
                    // A null FLOGOFFTIME reads as DBNull, whose ToString() is empty. A session
                    // still open therefore gets an empty logoff time instead of reaching
                    // Convert.ToDateTime.
                    log.LogoffTime = !string.IsNullOrWhiteSpace(reader["FLOGOFFTIME"].ToString()) ? Convert.ToDateTime(reader["FLOGOFFTIME"]).ToString("yyyyMMddHHmmss") : "";//char	N	退出时间
                    log.OrgId = Convert.ToInt32(reader["FORGID"]);   //登录组织ID
                    log.IP = reader["FIP"].ToString();//ip地址
                    paramList.Add(log);
                    // The check is > 100, so a batch is sent once it holds 101 logs. For example,
                    // 250 rows go out as 101, 101 and, after the loop, 48.
                    if (paramList.Count > 100)
                    {
                        logService.Put(ctx, paramList);
                        paramList = new List<BaseLogInfo>();
                    }
                }
            }
            if (paramList.Count > 0)
            {
                logService.Put(ctx, paramList);
            }
        }
    }
}
