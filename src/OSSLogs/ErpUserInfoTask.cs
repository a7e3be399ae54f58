/*
 * Collects each user row's account, name, contact data, passport id, organizations, roles and
 * primary group, and uploads one ErpUserInfoLog per user through IOSLogService on the first day of
 * a month. Five queries fill one DataSet in a single call, so the query list and the table-name
 * list must stay in the same order. For each user, GetUserOrgList yields the user's org ids, and
 * ScanErpUserProperty adds org and role names to lists shared across those ids. The primary group
 * name is appended after that. Id columns are read as Int64 on DM, KINGBASEDB or DB2 and as Int32
 * elsewhere.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.BusinessEntity.OSS.Enums;
using Kingdee.BOS.BusinessEntity.OSS.LogModel;
using Kingdee.BOS.Contracts.OSS;
using Kingdee.BOS.Log;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Kingdee.BOS.App.LogService.OSSLogs
{
    /// <summary>
    /// 统计ERP用户信息数据
    /// </summary>
    internal class ErpUserInfoTask : IOSSLogUploadTask
    {
        public void Run(Context ctx, BOS.Core.Schedule schedule)
        {
            // DateTime.Now is server local time. Every scheduled run that falls on day 1 of a
            // month uploads, and runs on other days do nothing.
            if (DateTime.Now.Day == 1)
            {
                PutStatisticData(ctx);
            }
        }

        /// <summary>
        /// 育成用户信息数据
        /// </summary>
        /// <param name="ctx"></param>
        private void PutStatisticData(Context ctx)
        {
            const int LOGITEM = 1;

            var logService = Contracts.ServiceFactory.GetService<IOSLogService>(ctx);

            // Returns before any query runs when item 1 of ErpLogItemSetting is not open, so
            // nothing is read or sent.
            if (!logService.IsOpen(ctx, LogType.ErpLogItemSetting, LOGITEM)) { return; }

            List<string> sqlList = GetUserListSqls();
            string[] tablelist = GetUserTables();

            // ExecuteDataSet names result tables by position: the i-th query fills the i-th name
            // from GetUserTables, e.g. the fourth query becomes "user". Changing one list without
            // the other puts rows in the wrong table and breaks the column lookups below. The
            // DataSet is disposed after the last Put.
            using (var orgUserDs = DBUtils.ExecuteDataSet(ctx, sqlList, tablelist))
            {
                foreach (DataRow dr in orgUserDs.Tables["user"].Rows)
                {
                    string[] userOrgLst = null;

                    List<string> organistions = new List<string>();
                    List<string> usergroups = new List<string>();
                    List<string> roles = new List<string>();

                    // Org ids come back as strings because ScanErpUserProperty compares them with
                    // the ToString() form of the org and role id columns.
                    userOrgLst = GetUserOrgList(ctx, orgUserDs, dr);

                    // Org and role names accumulate across all of the user's orgs. A role held in
                    // two orgs, e.g. role A in orgs 1 and 2, appears twice in the role list.
                    foreach (var s in userOrgLst)
                    {
                        ScanErpUserProperty(ctx, orgUserDs, dr, organistions, usergroups, roles, s);
                    }
                    // The primary group is matched by comparing FPKID and FPRIMARYGROUP as
                    // strings, so no per-database type branch is needed here. A primary group with
                    // no row in the group table adds nothing.
                    usergroups.AddRange(orgUserDs.Tables["group"].AsEnumerable().Where(go => go["FPKID"].ToString() == dr["FPRIMARYGROUP"].ToString()).Select(s => s.Field<String>("FNAME")));
                    string separator = '\u0003'.ToString();
                    ErpUserInfoLog log = new ErpUserInfoLog(LOGITEM)
                    {
                        UserAccount = dr["FUSERACCOUNT"].ToString(),
                        Name = dr["FNAME"].ToString(),
                        Phone = dr["FPHONE"].ToString(),
                        Email = dr["FEMAIL"].ToString(),
                        PassportId = dr["FPASSPORTID"].ToString(),
                        OrgList = string.Join(separator, organistions),
                        RoleList = string.Join(separator, roles),
                        GroupList = string.Join(separator, usergroups),
                    };
                    // Logs are sent one Put per user, so N user rows mean N service calls.
                    logService.Put(ctx, log);
                }
            }
        }

        /// <summary>
        /// The role query joins user-org entries to role maps through FENTITYID. It yields one
        /// distinct (user, role name, org) row for each role a user holds in an org.
        /// </summary>
        private List<string> GetUserListSqls()
        {
            return new List<string>()
            {
               "SELECT DISTINCT FPKID,FNAME FROM T_SEC_USERGROUP_L WHERE FLOCALEID=2052 and FPKID IS NOT NULL",
               "SELECT DISTINCT FORGID,FNAME FROM T_ORG_ORGANIZATIONS_L WHERE FLOCALEID=2052 and  FORGID IS NOT NULL",
               "SELECT DISTINCT T0.FUSERID,RL.FNAME,T0.FORGID    \r\n                                            FROM T_SEC_USERORG T0 \r\n                                            JOIN T_SEC_USERROLEMAP UL ON T0.FENTITYID=UL.FENTITYID \r\n                                            JOIN T_SEC_ROLE_L RL ON UL.FROLEID=RL.FROLEID \r\n                                            WHERE RL.FLOCALEID=2052 AND T0.FUSERID IS NOT NULL AND T0.FORGID IS NOT NULL",
               "SELECT u.FUSERACCOUNT,u.FNAME,u.FPHONE,u.FEMAIL,u.FPRIMARYGROUP,u.FUSERID,u.FDESCRIPTION,up.FPASSPORTID  \r\n            FROM T_SEC_USER u \r\n            left join T_SEC_USERPASSPORT up on u.FUSERID=up.FUSERID \r\n            WHERE u.FUSERID IS NOT NULL AND u.FUSERID not in(100,200,16394)",
               "SELECT FUSERID,FORGID FROM T_SEC_USERORG"
            };
        }

        private string[] GetUserTables()
        {
            return new List<string>() { "group", "org", "role", "user", "userorg" }.ToArray();
        }


        /// <summary>
        /// 获得用户所属组织
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="ds"></param>
        /// <param name="dr"></param>
        /// <returns></returns>
        private string[] GetUserOrgList(Context ctx, DataSet ds, DataRow dr)
        {
            string[] orgIds;
            // Field<T> unboxes the stored value, so T must match the type the provider returned
            // for the id columns. A mismatch throws InvalidCastException, which is why the read
            // type is chosen per database.
            if (ctx.DatabaseType == DatabaseType.DM || ctx.DatabaseType == DatabaseType.KINGBASEDB || ctx.DatabaseType == DatabaseType.DB2)
            {

                // Rows match on the string form of FUSERID. For example, a userorg row (1001, 5)
                // matches a user whose FUSERID prints as "1001" and contributes "5".
                orgIds = ds.Tables["userorg"].AsEnumerable()
                   .Where(uo => uo.Field<Int64>("FUSERID").ToString() == dr["FUSERID"].ToString())
                   .Select(s => s.Field<Int64>("FORGID").ToString()).ToArray();
            }
            else
            {
                orgIds = ds.Tables["userorg"].AsEnumerable()
                    .Where(uo => uo.Field<Int32>("FUSERID").ToString() == dr["FUSERID"].ToString())
                    .Select(s => s.Field<Int32>("FORGID").ToString()).ToArray();
            }
            return orgIds;

        }

        /// <summary>
        /// 遍历出该用户的组织、财务组织&角色
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="ds"></param>
        /// <param name="dr"></param>
        /// <param name="orglst"></param>
        /// <param name="grouplst"></param>
        /// <param name="rolelst"></param>
        /// <param name="orgstr"></param>
        private void ScanErpUserProperty(Context ctx, DataSet ds, DataRow dr, List<string> orglst, List<string> grouplst, List<string> rolelst, string orgstr)
        {
            // Orgs match on FORGID alone, while roles must match both FORGID and the current
            // user's FUSERID. Roles the user holds in other orgs are picked up on those orgs' own
            // calls.
            if (ctx.DatabaseType == DatabaseType.DB2 || ctx.DatabaseType == DatabaseType.DM || ctx.DatabaseType == DatabaseType.KINGBASEDB)
            {
                orglst.AddRange(ds.Tables["org"].AsEnumerable()
                    .Where(or => or.Field<Int64>("FORGID").ToString() == orgstr)
                    .Select(s => s.Field<String>("FNAME"))
                    .ToArray());
                rolelst.AddRange(ds.Tables["role"].AsEnumerable()
                    .Where(ro => ro.Field<Int64>("FORGID").ToString() == orgstr && ro.Field<Int64>("FUSERID").ToString() == dr["FUSERID"].ToString())
                    .Select(s => s.Field<String>("FNAME"))
                    .ToArray());
            }
            else
            {
                orglst.AddRange(ds.Tables["org"].AsEnumerable()
                    .Where(or => or.Field<Int32>("FORGID").ToString() == orgstr)
                    .Select(s => s.Field<String>("FNAME"))
                    .ToArray());
                rolelst.AddRange(ds.Tables["role"].AsEnumerable()
                    .Where(ro => ro.Field<Int32>("FORGID").ToString() == orgstr && ro.Field<Int32>("FUSERID").ToString() == dr["FUSERID"].ToString())
                    .Select(s => s.Field<String>("FNAME"))
                    .ToArray());
            }
        }
    }
}
