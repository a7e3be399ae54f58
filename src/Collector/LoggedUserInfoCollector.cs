/*
 * Turns the hourly online-user counts stored in T_SEC_USERONLINEHISNUMB into upload records.
 * CollectInBackground takes every stored hour up to the end of yesterday. GetUserList averages
 * each hour's counts and packs the results into arrays of at most 50 entries, and each array
 * becomes one UserBehavior under "hcounts". Clear then deletes those same hours, so it must run
 * only after the rows have been read. WriteDebugLog traces each run when the debug setting is on.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Orm.Metadata.EntityElement;
using Kingdee.BOS.ServiceFacade.KDServiceFx.DataLog.DataCollector.Model;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Kingdee.BOS.App.LogService.Collector
{
    /// <summary>
    /// 在线用户信息收集器
    /// </summary>
    public class LoggedUserInfoCollector : IInfoCollector
    {
        public InfoCollectorEnum InfoCollector
        {
            get
            {
                return InfoCollectorEnum.CU_LoggedUserInfoEvent;
            }
        }

        public bool IsCollectByManager
        {
            get
            {
                // Returning true means the collection manager calls this collector, rather than it
                // running on its own.
                return true;//收集器不再后台运行，而是作为任务由任务收集
            }
        }

        public object AdjustContent(object content)
        {
            //已在收集器内进行了内容组织
            return null;
        }

        public void CollectDirectly(Context ctx, List<UserBehavior> behaviors)
        {

        }

        public List<UserBehavior> CollectInBackground(Context ctx, List<CollectorConfig> configs)
        {
            WriteDebugLog("logger user colloect task run begin.");
            // Midnight today minus one second, so yesterday 23:59:59; the query and Clear both use
            // it, so today's hours are neither sent nor deleted.
            var endTime = DateTime.Now.Date.AddSeconds(-1);
            List<UserBehavior> ubs = new List<UserBehavior>();
            var userlist = this.GetUserList(ctx, endTime);
            var productInfo = CollectorHelper.GetProductInfo(ctx);
            foreach (var users in userlist)
            {
                var jsonObject = CollectorHelper.InitilazeUserBehaviorContent(productInfo); ;
                jsonObject["hcounts"] = users;
                ubs.Add(new UserBehavior()
                {
                    InfoCollector = this.InfoCollector,
                    Content = jsonObject.ToJSONString()
                });
            }
            WriteDebugLog("logger user colloect data count:{0}", ubs.Count);
            // Deletion uses the same cutoff after reading, so only rows already packed into
            // records are removed.
            this.Clear(ctx, endTime);
            WriteDebugLog("logger user colloect task run end.");
            return ubs;
        }

        /// <summary>
        /// 压缩
        /// </summary>
        /// <param name="jsDatas"></param>
        /// <param name="productInfo"></param>
        /// <returns></returns>
        public List<UserBehavior> GetUserBehaviorDataList(JSONArray jsDatas, ProductExtendInfo productInfo)
        {
            List<UserBehavior> userBehaviors = new List<UserBehavior>();
            int size = 50;
            int offset = 0, total = jsDatas.Count;
            while (offset < total)
            {
                int count = size;
                if ((offset + size) > total)
                {
                    count = total - offset;
                }
                var src = jsDatas.GetRange(offset, count);
                var content = CollectorHelper.InitilazeUserBehaviorContent(productInfo);
                content["datarray"] = src;
                userBehaviors.Add(new UserBehavior()
                {
                    InfoCollector = this.InfoCollector,
                    Content = content.ToJSONString()
                });
                offset += size;
            }
            return userBehaviors;
        }

        public void Clear(Context ctx, DateTime endTime)
        {
            string sql = "DELETE FROM T_SEC_USERONLINEHISNUMB WHERE FHOURTIME <=@FHOURTIME  ";
            SqlParam sqlParam = new SqlParam("FHOURTIME", KDDbType.DateTime,endTime);
            DBUtils.Execute(ctx, sql,sqlParam);
        }

        /// <summary>
        /// Each hour group yields the sum of FCOUNT and its row count; the WHERE filter drops null
        /// hours, so the row count is at least 1.
        /// </summary>
        public List<JSONArray> GetUserList(Context ctx, DateTime endTime)
        {

            List<JSONArray> jsDatas = new List<JSONArray>();
            #region 获取用户
            var querySql = "SELECT SUM(FCOUNT) FNUM,COUNT(FHOURTIME) FCOUNT,FHOURTIME FROM T_SEC_USERONLINEHISNUMB WHERE FHOURTIME <=@FHOURTIME GROUP BY FHOURTIME ";
            var queryParam = new SqlParam("FHOURTIME", KDDbType.DateTime,endTime);
            int moveRows = 50;

            var js = new JSONArray();
            using (var reader = DBUtils.ExecuteReader(ctx, querySql, queryParam))
            {
                while (reader.Read())
                {
                    var nums = reader.GetInt32(0);
                    var counts = reader.GetInt32(1);
                    var fhourtime = reader.GetDateTime(2);
                    // Hours whose total is zero are skipped and produce no entry.
                    if (nums != 0)
                    {
                        JSONObject user = new JSONObject();
                        // Integer average, so a sum of 7 over 2 rows gives 3.
                        user["count"] = nums / counts;
                        // The year's last two digits followed by MMddHH; 2024-03-05 14:00 becomes
                        // "24030514".
                        user["time"] = ((fhourtime.Year - 2000) % 100).ToString() + fhourtime.ToString("MMddHH");
                        js.Add(user);

                        //按照moverowsize=50压缩数据
                        if (js.Count == moveRows) {
                            jsDatas.Add(js);
                            js = new JSONArray();
                        }
                    }
                }
            }

            // Keeps the last partial array; when there are no rows the result is an empty list.
            if (js.Count > 0)
            {
                jsDatas.Add(js);
            }

            #endregion
            return jsDatas;
        }

        /// <summary>
        /// Logs only when the app setting "_onlineusercolletorLog" is exactly "on", and calls
        /// string.Format only when arguments are passed, so a message without arguments is logged
        /// as written.
        /// </summary>
        private void WriteDebugLog(string msgFormat, params Object[] paras)
        {
            string debug = KDConfiguration.Current.GetAppSettingItemValue("_onlineusercolletorLog");
            if (debug == "on")
            {
                var msg = msgFormat;
                if (paras != null && paras.Length > 0)
                {
                    msg = string.Format(msgFormat, paras);
                }
                Kingdee.BOS.Log.Logger.Debug("BAS", msg);
            }
        }
    }
}
