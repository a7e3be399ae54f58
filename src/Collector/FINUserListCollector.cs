/*
 * Gathers user records for background collection and packs them into UserBehavior records, each
 * holding a serialized JSON batch tagged with the product instance code. On the 1st and 15th of
 * the month it queries user parameter values joined to T_SEC_USER (type "r") and users holding
 * general-ledger permissions (type "l"). On every run it also reads a cached finance user list
 * from IBigDataCollectService, appends those users to the "l" batches and then deletes that cache.
 * Each batch holds at most 49 items.
 */
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Contracts.K3BD;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.VerificationHelper;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.App.Core;

namespace Kingdee.BOS.App.LogService.Collector
{
    class FINUserListCollector : IInfoCollector
    {
        public InfoCollectorEnum InfoCollector
        {
            get
            {
                return InfoCollectorEnum.财务授权用户;
            }
        }
        public bool IsCollectByManager { get { return false; } }
        public object AdjustContent(object content)
        {
            return null;
        }

        public void CollectDirectly(Context ctx, List<UserBehavior> behaviors)
        {
        }

        /// <summary>
        /// The configs argument is not read. Only this background path produces records, since
        /// IsCollectByManager is false and CollectDirectly adds nothing.
        /// </summary>
        public List<UserBehavior> CollectInBackground(Context ctx, List<CollectorConfig> configs)
        {
            return GetUserBehaviors(ctx);
        }

        private List<UserBehavior> GetUserBehaviors(Context ctx)
        {
            // prodinstcode is copied into every batch, so each record names the product instance.
            var proModel = ProductModelContainerFactory.TryGetCurrent(ctx);
            var prodinstcode = proModel.KDProduct.K3CloudProductInstanceID;

            var userBehaviorList = new List<UserBehavior>();
            var tmpObjList = new JSONArray();
            // The role query and the live finance-user query run only on the days IsReady accepts.
            // The cached list below is read on every call.
            if (IsReady())
            {
                //查询角色
                var userRoles = QueryUserRoles(ctx);
                for (int i = 0; i < userRoles.Count; i++)
                {
                    // The flush is tested before the item is added, when Count + 1 is a multiple
                    // of 50, which means the list already holds 49 items. For example, 120 roles
                    // give batches of 49, 49 and 22. After a flush Count is 0, and 0 + 1 is not a
                    // multiple of 50, so the next flush again comes at 49.
                    if ((tmpObjList.Count + 1) % 50 == 0)
                    {
                        JSONObject batch = new JSONObject();
                        batch["type"] = "r"; // r表示角色 l 表示财务用户列表
                        batch["content"] = tmpObjList;
                        batch["prodinstcode"] = prodinstcode;
                        UserBehavior ub = new UserBehavior() { InfoCollector = InfoCollectorEnum.财务授权用户, Content = batch.ToJSONString() };
                        userBehaviorList.Add(ub);
                        tmpObjList = new JSONArray();
                    }
                    JSONObject item = new JSONObject();
                    item["FUSERID"] = userRoles[i].FUserId;
                    item["FNAME"] = userRoles[i].FName;
                    item["FKDPASSPORTID"] = userRoles[i].FKDPASSPORTID;
                    item["FPARAMETERS"] = userRoles[i].FPARAMETERS;
                    tmpObjList.Add(item);
                };
                // Leftover roles are flushed here, so "r" and "l" items never share a batch, and
                // tmpObjList restarts empty for the finance users.
                if (tmpObjList.Count > 0)
                {
                    JSONObject batch = new JSONObject();
                    batch["type"] = "r"; // r表示角色 l 表示财务用户列表
                    batch["content"] = tmpObjList;
                    batch["prodinstcode"] = prodinstcode;
                    UserBehavior ub = new UserBehavior() { InfoCollector = InfoCollectorEnum.财务授权用户, Content = batch.ToJSONString() };
                    userBehaviorList.Add(ub);
                    tmpObjList = new JSONArray();
                }

                DynamicObjectCollection tblFINUsers = QueryFINUsers(ctx);
                // No flush follows this loop. The remaining live finance users stay in tmpObjList
                // and share batches with the cached rows below, which use the same type and item
                // fields.
                for (int i = 0; i < tblFINUsers.Count; i++)
                {
                    if ((tmpObjList.Count + 1) % 50 == 0)
                    {
                        JSONObject batch = new JSONObject();
                        batch["type"] = "l"; // r表示角色 l 表示财务用户列表
                        batch["content"] = tmpObjList;
                        batch["prodinstcode"] = prodinstcode;
                        UserBehavior ub = new UserBehavior() { InfoCollector = InfoCollectorEnum.财务授权用户, Content = batch.ToJSONString() };
                        userBehaviorList.Add(ub);
                        tmpObjList = new JSONArray();
                    }
                    JSONObject item = new JSONObject();
                    item["FKDPASSPORTID"] = tblFINUsers[i]["FKDPASSPORTID"];
                    item["FUserID"] = tblFINUsers[i]["FUserID"];
                    item["FUserName"] = tblFINUsers[i]["FUserName"];
                    tmpObjList.Add(item);
                };

            }
            // 缓存查询的关联关系；

            var bigDataService = ServiceFactory.GetService<IBigDataCollectService>(ctx);
            // This runs even when IsReady is false, so cached finance users become records on any
            // day.
            var tblFINUsersCache = bigDataService.QueryFinUserList(ctx);
            for (int i = 0; i < tblFINUsersCache.Count; i++)
            {
                if ((tmpObjList.Count + 1) % 50 == 0)
                {
                    JSONObject batch = new JSONObject();
                    batch["type"] = "l"; // r表示角色 l 表示财务用户列表
                    batch["content"] = tmpObjList;
                    batch["prodinstcode"] = prodinstcode;
                    UserBehavior ub = new UserBehavior() { InfoCollector = InfoCollectorEnum.财务授权用户, Content = batch.ToJSONString() };
                    userBehaviorList.Add(ub);
                    tmpObjList = new JSONArray();
                }
                JSONObject item = new JSONObject();
                item["FKDPASSPORTID"] = tblFINUsersCache[i]["FKDPASSPORTID"];
                item["FUserID"] = tblFINUsersCache[i]["FUserID"];
                item["FUserName"] = tblFINUsersCache[i]["FUserName"];
                tmpObjList.Add(item);
            };

            // This final flush covers whatever is left of both the live and the cached
            // finance-user items.
            if (tmpObjList.Count > 0)
            {
                JSONObject batch = new JSONObject();
                batch["type"] = "l"; // r表示角色 l 表示财务用户列表
                batch["content"] = tmpObjList;
                batch["prodinstcode"] = prodinstcode;
                UserBehavior ub = new UserBehavior() { InfoCollector = InfoCollectorEnum.财务授权用户, Content = batch.ToJSONString() };
                userBehaviorList.Add(ub);
            }

            // The cache is cleared on every call once it has been read into records, including
            // when it was empty.
            bigDataService.DeleteFinUserList(ctx);

            return userBehaviorList;
        }

        /// <summary>
        /// Returns true only on the 1st or 15th day of the month, by the local date.
        /// </summary>
        private bool IsReady()
        {
            var tmpDay = DateTime.Today;
            if (tmpDay.Day == 1 || DateTime.Today.Day == 15)
            { return true; }

            return false;
        }

        /// <summary>
        /// 获取用户职位信息
        /// </summary>
        private DynamicObjectCollection QueryUserParas(Context ctx)
        {
            // Reads user parameter rows with key UserIdSelectValue. Each row's FPARAMETERS is
            // rewritten in place, from the stored JSON text to the value under its "key" property,
            // or to an empty string when that property is absent.
            var tmpKeys = new List<string>();
            tmpKeys.Add("UserIdSelectValue");

            var SysParameter = new Kingdee.BOS.App.Core.UserParameterService();
            var userParas = SysParameter.QueryParametersByKey(ctx, tmpKeys);

            foreach (var item in userParas)
            {
                var strPars = Convert.ToString(item["FPARAMETERS"]);
                var jsonPars = Kingdee.BOS.JSON.JSONObject.Parse(strPars);

                object value = null;
                if (jsonPars.TryGetValue("key", out value))
                {
                    item["FPARAMETERS"] = value;
                }
                else
                {
                    item["FPARAMETERS"] = "";
                }
            }


            return userParas;
        }

        /// <summary>
        /// The distinct user ids from the parameter rows drive one query on T_SEC_USER, whose
        /// result is joined back in memory. A user with several parameter rows therefore yields
        /// several UserRole entries, and a user missing from T_SEC_USER yields none. With no
        /// parameter rows, an empty list is returned before any query runs.
        /// </summary>
        private List<UserRole> QueryUserRoles(Context ctx)
        {
            var userRoles = new List<UserRole>();
            var userParas = QueryUserParas(ctx);
            HashSet<string> fids = new HashSet<string>();
            foreach (var item in userParas)
            {
                fids.Add(Convert.ToString(item["FUserId"]));
            }
            if (userParas.Count < 1)
            {
                return userRoles;
            }
            // All ids go in as one array parameter, which fn_StrSplit splits inside the query. The
            // cardinality hint gets the distinct id count, for example 3 for the ids 5, 5, 8 and
            // 9.
            var scopeSql = string.Format(@" where exists (select /*+ cardinality(b {0}) */1 from table(fn_StrSplit(@ids, ',',2)) Tb where Ta.FUserId=Tb.FId)"
                                        , fids.Count());

            var sql = string.Format(@" select Ta.FUserId, FName, FKDPASSPORTID from T_SEC_USER Ta {0} ", scopeSql);

            var userInfos = DBUtils.ExecuteDynamicObject(ctx, sql, null, null, System.Data.CommandType.Text, new SqlParam("@ids", KDDbType.AnsiString, fids.ToArray()));

            // The join compares the boxed column values with Equals, so a match needs equal values
            // of the same type in both result sets.
            var userList =
                (from u in userParas
                 join p in userInfos
                 on u["FUserId"] equals p["FUserId"]
                 select new UserRole
                 {
                     // Convert.ToInt32 throws when an id is outside the Int32 range.
                     FUserId = Convert.ToInt32(u["FUserId"]),
                     FName = Convert.ToString(p["FName"]),
                     FKDPASSPORTID = Convert.ToString(p["FKDPASSPORTID"]),
                     FPARAMETERS = Convert.ToString(u["FPARAMETERS"])
                 });

            return userList.ToList();
        }

        private DynamicObjectCollection QueryFINUsers(Context ctx)
        {
            // Returns each user once who, through the role, user-role map and user-organization
            // links, holds a permission entry in the GL subsystem whose group and status match the
            // enum values named in the inline comments.
            var sql = @"select distinct u.FKDPASSPORTID, u.FUserID,u.FName FUserName 
                from t_SEC_SysPermissionInfo p1
                inner join t_SEC_SysPermissionInfoEntry p2 on p1.FID= p2.FID 
                inner join t_sec_role r1 on p1.FRoleID = r1.FRoleID --角色
                inner join t_sec_userrolemap uor on uor.FROLEID= r1.FROLEID --用户角色关系
                inner join T_SEC_USERORG uo on uo.FENTITYID=uor.FENTITYID --用户组织关系
                inner join t_sec_User u on uo.FUserID=u.FUserID --用户
                inner join t_meta_subsystem s1 on p1.FSUBSYSTEMID = s1.FID and s1.FID='GL' --子系统 --GL:总账子系统
                inner join T_META_FORMENUMITEM e1 on e1.FValue=p2.FGROUP and e1.fid='af6f30ae-8ad4-45d5-9fa9-6da06a690e2c' and e1.FVALUE='1' --枚举值表 是否有权的枚举 --1：查询
                inner join T_META_FORMENUMITEM e3 on e3.FValue=p2.FPERMISSIONSTATUS and e3.fid='a1d6b10c-87d4-4fb0-97f8-3fa983f50c44' and e3.FVALUE='0' --枚举值表 是否有权的枚举 --0：有权";

            // The query has no placeholders, so no parameters are supplied.
            var queryParams = new SqlParam[] { };

            return DBUtils.ExecuteDynamicObject(ctx, sql, null, null, System.Data.CommandType.Text, queryParams);
        }
    }

    /// <summary>
    /// Carries one joined result from QueryUserRoles. FPARAMETERS holds the value that
    /// QueryUserParas extracted, not the raw JSON.
    /// </summary>
    public class UserRole
    {
        public int FUserId { get; set; }
        public string FName { get; set; }
        public string FKDPASSPORTID { get; set; }

        public string FPARAMETERS { get; set; }
    }
}
