/*
 * Gathers every user of the current database, with organisation, role and primary group names, and
 * packs them as text records inside UserBehavior objects for a log service. Collect wraps the
 * records from GetUserListDetail in a JSON object together with the formatted service address.
 * CollectInBackground builds its own records from the same tables plus the full user–organisation
 * table. Both paths first call IsReady, which reads and writes a static per-database timestamp, so
 * collection runs only on the first day of a month and at most once per database within 24 hours.
 * Each record holds at most ten users.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.Core.Const;
using System.Text;
using Kingdee.BOS.Util;
using Newtonsoft.Json;

namespace Kingdee.BOS.App.LogService
{
    /// <summary>
    /// 用户列表采集
    /// </summary>
    internal class UserListCollector:IInfoCollector
    {
        /// <summary>
        /// Returns true only on day 1 of the month, and only when this DBId has no stamp or its
        /// stamp is at least 24 hours old. On true it stores the current time, so later calls that
        /// day return false. Example: stamped at 08:00 on the 1st, a call at 15:00 sees 08:00 plus
        /// one day &gt; now and returns false; on the 1st of the next month it passes and
        /// re-stamps.
        /// </summary>
        private bool IsReady(Context ctx)
        {
            DateTime curTime = DateTime.Now;
            //2020年10月1日新增限制，所有云产品，固定每月1日获取一次授权信息和用户信息
            if (curTime.Day != 1)
            {
                return false;
            }
            // curTime is reused as the out variable here, so from this point it holds the stored
            // stamp, not the current time.
            if (dicDateTime.TryGetValue(ctx.DBId, out curTime))
            {
                if (curTime.AddDays(1) > DateTime.Now)
                {
                    return false;
                }
                dicDateTime[ctx.DBId] = DateTime.Now;
            }
            else
            {
                dicDateTime.Add(ctx.DBId, DateTime.Now);
            }
            return true;
        }
        /// <summary>
        /// 默认日志服务器地址
        /// </summary>
        readonly string curURL = KDConfiguration.Current.KingdeeApiUrl + @"kdcs/syslog/log/no_format?client_id={0}&client_secret={1}";

        /// <summary>
        /// The dictionary is static and keyed by DBId, so its stamps are shared by all instances
        /// and by both collection paths. Whichever path passes IsReady first holds the other off
        /// for that database.
        /// </summary>
        private static Dictionary<string, DateTime> dicDateTime = new Dictionary<string, DateTime>();

        /// <summary>
        /// 用户列表
        /// </summary>
        public InfoCollectorEnum InfoCollector => InfoCollectorEnum.UserList;

        public bool IsCollectByManager => false;

        /// <summary>
        /// 收集用户信息，打包后加入结果集合
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="result">集合请用对象打包</param>
        public void Collect(Context ctx, JSONArray result)
        {
            // Delegates to GetUserInfo, which appends exactly one object to result.
            GetUserInfo(ctx, result);
        }
        /// <summary>
        /// 读取用户信息
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="result"></param>
        void GetUserInfo(Context ctx, JSONArray result)
        {
            // The object is added even when IsReady fails; its message is then an empty list.
            JSONObject obj = new JSONObject();
            obj["url"] = string.Format(curURL, PassportConst.ClientId, PassportConst.ClientSecret);
            obj["message"] = GetUserListDetail(ctx);
            result.Add(obj);
        }

        /// <summary>
        /// 获取用户列表信息
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        private List<UserBehavior> GetUserListDetail(Context ctx)
        {
            // When not ready, returns an empty list without querying the database.
            if (!IsReady(ctx))
            {
                return new List<UserBehavior>();
            }
            List<UserBehavior> behaviors = new List<UserBehavior>();
            StringBuilder userRecords = new StringBuilder();
            int i = 0;
            List<string> sqllist = new List<string>();
            List<string> tablename = new List<string>();
            // The four queries run as one batch into a DataSet, and each result table is named by
            // the entry at the same position in tablename. The two lists must stay aligned, or the
            // lookups by table name below read the wrong data.
            string groupSql = "SELECT DISTINCT FPKID,FNAME FROM T_SEC_USERGROUP_L WHERE FLOCALEID=2052 and FPKID IS NOT NULL";
            sqllist.Add(groupSql);
            tablename.Add("group");
            string orgSql = "SELECT DISTINCT FORGID,FNAME FROM T_ORG_ORGANIZATIONS_L WHERE FLOCALEID=2052 and  FORGID IS NOT NULL";
            sqllist.Add(orgSql);
            tablename.Add("org");
            string roleSql = $@"SELECT DISTINCT T0.FUSERID,RL.FNAME,T0.FORGID    
                                            FROM T_SEC_USERORG T0 
                                            JOIN T_SEC_USERROLEMAP UL ON T0.FENTITYID=UL.FENTITYID 
                                            JOIN T_SEC_ROLE_L RL ON UL.FROLEID=RL.FROLEID 
                                            WHERE RL.FLOCALEID=2052 AND T0.FUSERID IS NOT NULL AND T0.FORGID IS NOT NULL";
            sqllist.Add(roleSql);
            tablename.Add("role");
            string usersql = $@"SELECT u.FUSERACCOUNT,u.FNAME,u.FPHONE,u.FEMAIL,u.FPRIMARYGROUP,u.FUSERID,u.FDESCRIPTION,up.FPASSPORTID  
            FROM T_SEC_USER u 
            left join T_SEC_USERPASSPORT up on u.FUSERID=up.FUSERID 
            WHERE u.FUSERID IS NOT NULL AND u.FUSERID not in(100,200,16394)";
            sqllist.Add(usersql);
            tablename.Add("user");
            
            // The GroupJoin below is deferred and is only enumerated by the foreach inside this
            // using block, while ds is in scope.
            using (var ds = DBUtils.ExecuteDataSet(ctx, sqllist, tablename.ToArray()))
            {
                // One record per user, also for a user with no role row: the roles are the user's
                // role rows and the organisations those rows are granted in. Ids are compared as
                // strings, since Oracle returns them as long and other databases as int.
                var datas = ds.Tables["user"].AsEnumerable().GroupJoin
                    (
                    ds.Tables["role"].AsEnumerable(),
                    us => us["FUSERID"].ToString(),
                    rol => rol["FUSERID"].ToString(),
                    (us, rols) => new
                    {
                        FUSERACCOUNT = us.Field<string>("FUSERACCOUNT"),
                        FName = us.Field<string>("FName"),
                        FPHONE = us.Field<string>("FPHONE"),
                        FEMAIL = us.Field<string>("FEMAIL"),
                        FPASSPORTID = us.Field<string>("FPASSPORTID"),
                        ORFNAME = string.Join("、",ds.Tables["org"].AsEnumerable().Where(m=>rols.Any(rol => m["FORGID"].ToString()== rol["FORGID"].ToString())).Select(row=>row.Field<string>("FNAME")).ToArray()),
                        ROFNAME = string.Join("、", rols.Select(row => row.Field<string>("FNAME")).ToArray()),
                        GRFNAME =
                        string.Join("、", ds.Tables["group"].AsEnumerable().Where(m => m["FPKID"].ToString() == us["FPRIMARYGROUP"].ToString()).Select(row => row.Field<string>("FNAME")).ToArray()),
                        FDESCRIPTION = us.Field<string>("FDESCRIPTION"),
                    }
                    );
                
                // ORFNAME lists each organisation once, even when several roles are granted there.
                // ROFNAME lists one name per role row, so a role granted in two organisations
                // appears twice.
                foreach (var item in datas)
                {
                    // Nine comma-separated fields per user, each record ending with a pipe. Name
                    // lists inside a field are joined with "、", as in the background collection.
                    userRecords.AppendFormat("{0},{1},{2},{3},{4},{5},{6},{7},{8}|", item.FUSERACCOUNT,item.FName,item.FPHONE,item.FEMAIL,item.FPASSPORTID,item.ORFNAME,item.ROFNAME, item.GRFNAME,item.FDESCRIPTION);
                    i++;
                    // Emits a record after every tenth user. Example: 23 users give records of 10
                    // and 10 here, and the remaining 3 are emitted after the loop.
                    if (i%10==0)
                    {
                        JSONObject obj = new JSONObject();
                        obj.Add("usermsg", userRecords.ToString());
                        obj.Add("customername", ctx.CustomName);
                        obj.Add("dbid", ctx.DBId);
                        behaviors.Add(new UserBehavior
                        {
                            InfoCollector = InfoCollectorEnum.UserList,
                            Content = obj.ToJSONString()
                        });
                        // Clearing the buffer starts the next batch of ten.
                        userRecords.Clear();
                    }
                }
            }
            // Emits the final partial batch; when the user count is a multiple of ten, the buffer
            // is already empty and nothing is added.
            if (userRecords.Length > 0)
            {
                JSONObject obj = new JSONObject();
                obj.Add("usermsg", userRecords.ToString());
                obj.Add("customername", ctx.CustomName);
                obj.Add("dbid", ctx.DBId);
                behaviors.Add(new UserBehavior
                {
                    InfoCollector = InfoCollectorEnum.UserList,
                    Content = obj.ToJSONString()
                });
                userRecords.Clear();
            }
            return behaviors;
        }

        /// <summary>
        /// Adds nothing to behaviors; user lists come only from Collect or CollectInBackground.
        /// </summary>
        public void CollectDirectly(Context ctx, List<UserBehavior> behaviors)
        {
        }

        /// <summary>
        /// Returns the content unchanged.
        /// </summary>
        public Object AdjustContent(object content)
        {
            return content;
        }

        /// <summary>
        /// 后台线程收集
        /// </summary>
        /// <param name="configs"></param>
        /// <returns></returns>
        public List<UserBehavior> CollectInBackground(Context ctx, List<CollectorConfig> configs)
        {
            // IsReady runs before the configs check, so the stamp is recorded even when configs is
            // empty and nothing is collected.
            if (!IsReady(ctx))
            {
                return new List<UserBehavior>();
            }
            List<UserBehavior> UserListbehaviors = new List<UserBehavior>();
            if (configs.Count == 0)
            {
                return UserListbehaviors;
            }
            StringBuilder userRecords = new StringBuilder();
            List<string> sqllist = new List<string>();
            List<string> tablename = new List<string>();
            string groupSql = "SELECT DISTINCT FPKID,FNAME FROM T_SEC_USERGROUP_L WHERE FLOCALEID=2052 and FPKID IS NOT NULL";
            sqllist.Add(groupSql);
            tablename.Add("group");
            string orgSql = "SELECT DISTINCT FORGID,FNAME FROM T_ORG_ORGANIZATIONS_L WHERE FLOCALEID=2052 and  FORGID IS NOT NULL";
            sqllist.Add(orgSql);
            tablename.Add("org");
            string roleSql = $@"SELECT DISTINCT T0.FUSERID,RL.FNAME,T0.FORGID    
                                            FROM T_SEC_USERORG T0 
                                            JOIN T_SEC_USERROLEMAP UL ON T0.FENTITYID=UL.FENTITYID 
                                            JOIN T_SEC_ROLE_L RL ON UL.FROLEID=RL.FROLEID 
                                            WHERE RL.FLOCALEID=2052 AND T0.FUSERID IS NOT NULL AND T0.FORGID IS NOT NULL";
            sqllist.Add(roleSql);
            tablename.Add("role");
            string usersql = $@"SELECT u.FUSERACCOUNT,u.FNAME,u.FPHONE,u.FEMAIL,u.FPRIMARYGROUP,u.FUSERID,u.FDESCRIPTION,up.FPASSPORTID  
            FROM T_SEC_USER u 
            left join T_SEC_USERPASSPORT up on u.FUSERID=up.FUSERID 
            WHERE u.FUSERID IS NOT NULL AND u.FUSERID not in(100,200,16394)";
            sqllist.Add(usersql);
            tablename.Add("user");
            // Unfiltered list of every user–organisation pair, used below to find each
            // organisation a user belongs to.
            string userorgsql = @"SELECT FUSERID,FORGID FROM T_SEC_USERORG";
            sqllist.Add(userorgsql);
            tablename.Add("userorg");
            int i = 0;
            using (var ds = DBUtils.ExecuteDataSet(ctx, sqllist, tablename.ToArray()))
            {
                // These lists are reused for every user and cleared after each record is written.
                List<string> orgnames = new List<string>();
                List<string> groupnames = new List<string>();
                List<string> rolenames = new List<string>();
                foreach (DataRow dr in ds.Tables["user"].Rows)
                {
                    // Before adding the next user, the pending batch is wrapped and serialised. If
                    // the JSON exceeds 2560 characters, the batch is emitted early and the count
                    // restarts. Example: if six buffered users already serialise to 2600
                    // characters, they form one record before the seventh is appended.
                    if (userRecords.Length > 0)
                    {
                        JSONObject obj1 = new JSONObject();
                        obj1.Add("usermsg", userRecords.ToString());
                        obj1.Add("customername", ctx.CustomName);
                        obj1.Add("dbid", ctx.DBId);
                        var behavior = new UserBehavior
                        {
                            InfoCollector = InfoCollectorEnum.UserList,
                            Content = obj1.ToJSONString()
                        };
                        if (2560 < JsonConvert.SerializeObject(behavior).Length)
                        {
                            UserListbehaviors.Add(behavior);
                            i = 0;
                            userRecords.Clear();
                        }
                    }
                    string[] arrorgid;
                    // DataRow.Field<T> throws InvalidCastException when T does not match the
                    // stored type. The id columns come back as long on Oracle and as int
                    // elsewhere, so each lookup branches on the database type. The ids are then
                    // compared as strings.
                    if (ctx.DatabaseType == DatabaseType.Oracle)
                    {
                        arrorgid = ds.Tables["userorg"].AsEnumerable().Where(uo => uo.Field<long>("FUSERID").ToString() == dr["FUSERID"].ToString()).Select(s=>s.Field<long>("FORGID").ToString()).ToArray();
                    }
                    else
                    {
                        arrorgid = ds.Tables["userorg"].AsEnumerable().Where(uo => uo.Field<int>("FUSERID").ToString() == dr["FUSERID"].ToString()).Select(s => s.Field<int>("FORGID").ToString()).ToArray();
                    }
                    // Organisation names come from every organisation the user is assigned to.
                    // Role names come only from the roles granted to this user in that
                    // organisation.
                    foreach (var orgstr in arrorgid)
                    {
                        if (ctx.DatabaseType == DatabaseType.Oracle)
                        {
                            orgnames.AddRange(ds.Tables["org"].AsEnumerable().Where(or => or.Field<long>("FORGID").ToString() == orgstr).Select(s => s.Field<string>("FNAME")).ToArray());
                            rolenames.AddRange(ds.Tables["role"].AsEnumerable().Where(ro => ro.Field<long>("FORGID").ToString() == orgstr && ro.Field<long>("FUSERID").ToString() == dr["FUSERID"].ToString()).Select(s => s.Field<string>("FNAME")).ToArray());
                        }
                        else
                        {
                            orgnames.AddRange(ds.Tables["org"].AsEnumerable().Where(or => or.Field<int>("FORGID").ToString() == orgstr).Select(s => s.Field<string>("FNAME")).ToArray());
                            rolenames.AddRange(ds.Tables["role"].AsEnumerable().Where(ro => ro.Field<int>("FORGID").ToString() == orgstr && ro.Field<int>("FUSERID").ToString() == dr["FUSERID"].ToString()).Select(s => s.Field<string>("FNAME")).ToArray());
                        }

                    }
                    // Matches the user's primary group against the group table; several names for
                    // one FPKID would all be joined.
                    groupnames.AddRange(ds.Tables["group"].AsEnumerable().Where(go => go["FPKID"].ToString() == dr["FPRIMARYGROUP"].ToString()).Select(s => s.Field<string>("FNAME")).ToArray());
                    // Eight fields per user, without the description that the foreground record
                    // carries. A DBNull value prints as an empty string.
                    userRecords.AppendFormat("{0},{1},{2},{3},{4},{5},{6},{7}|",
dr["FUSERACCOUNT"].ToString()//0
,dr["FNAME"].ToString()//1
,dr["FPHONE"].ToString()//2
,dr["FEMAIL"].ToString()//3
,dr["FPASSPORTID"].ToString()//4
,string.Join("、", orgnames)//5
,string.Join("、", rolenames)//6
, string.Join("、", groupnames)//7
);
                    orgnames.Clear();
                    rolenames.Clear();
                    groupnames.Clear();
                    i++;
                    if (i % 10 == 0)
                    {
                        JSONObject obj = new JSONObject();
                        obj.Add("usermsg", userRecords.ToString());
                        obj.Add("customername", ctx.CustomName);
                        obj.Add("dbid", ctx.DBId);
                        UserListbehaviors.Add(new UserBehavior
                        {
                            InfoCollector = InfoCollectorEnum.UserList,
                            Content = obj.ToJSONString()
                        });
                        // Resetting i keeps the count aligned with the buffer, which the early
                        // size flush also resets.
                        i = 0;
                        userRecords.Clear();
                    }
                }
            }
            // The tail is emitted when users were buffered since the last flush, whether that
            // flush came from the count of ten or from the size check.
            if (i>0)
            {
                JSONObject obj = new JSONObject();
                obj.Add("usermsg", userRecords.ToString());
                obj.Add("customername", ctx.CustomName);
                obj.Add("dbid", ctx.DBId);
                UserListbehaviors.Add(new UserBehavior
                {
                    InfoCollector = InfoCollectorEnum.UserList,
                    Content = obj.ToJSONString()
                });
                userRecords.Clear();
            }
            return UserListbehaviors;
        }
    }
}
