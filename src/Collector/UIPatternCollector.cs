/*
 * Gathers client UI-pattern statistics in the background and turns them into upload records.
 * CollectInBackground picks a registration code, reads up to 540000 rows of
 * T_BAS_UIPATTERNSTATISTIC and groups them by FSTCDATE. It passes each group to
 * AppendUserBehavior, which packs the rows into JSON documents of at most 50 entries each, and
 * then deletes the rows it read. CollectDirectly adds nothing and AdjustContent returns null, so
 * the background path is where this collector yields data.
 */
using Kingdee.BOS.Contracts;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.BOS.VerificationHelper;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kingdee.BOS.App.LogService.Collector
{
    /// <summary>
    /// 客户端界面风格
    /// </summary>
    public class UIPatternCollector : IInfoCollector
    {
        /// <summary>
        /// Each UserBehavior built below is tagged with this same UIPattern value.
        /// </summary>
        public InfoCollectorEnum InfoCollector
        {
            get { return InfoCollectorEnum.UIPattern; }
        }

        public bool IsCollectByManager
        {
            get { return false; }
        }

        public object AdjustContent(object content)
        {
            return null;
        }

        public void CollectDirectly(Context ctx, List<UserBehavior> behaviors)
        {
            
        }
        public List<UserBehavior> CollectInBackground(Context ctx, List<CollectorConfig> configs)
        {
            List<UserBehavior> myBehaviors = new List<UserBehavior>();
            //多组织当前数据中心ProductID
            var pmC = ProductModelContainerFactory.TryGetCurrent(ctx);
            var isPublic = pmC.KDProduct.IsPublicCloud;
            string prod_inst_code = pmC.KDProduct.K3CloudProductInstanceID;//实例ID
            var dcmService = ServiceHelper.GetService<IDataCenterService>();
            //查询条件：返回最前面的540000 条记录
            string regCode = string.Empty;
            // Whichever branch runs, regCode becomes the productregno of every document built in
            // this run.
            if (isPublic)
            {
                //因为各个环境的用户池是不断接入的 公有云才需要隔离
                regCode = ctx.TenantId;
            }
            else
            {                
                //ISV云注册码授权方式一样
                regCode = dcmService.GetUserRegistrationCode(ctx,false);
            }
            var dbService = ServiceFactory.GetDBService(ctx);
            // Reads at most 540000 rows by FID ascending; the delete below takes no row past the
            // largest FID read here, so rows stored meanwhile stay for the next run.
            string querySql= @"select top 540000 FID, FUSERID, FPASSPORTID, FCLIENTTYPE, FUIPATTERN, FSTCDATE from T_BAS_UIPATTERNSTATISTIC order by FID asc";
            var pageData = dbService.ExecuteDynamicObject(ctx, querySql);
            // GroupBy keeps source order inside each group, so entries stay in FID order, and rows
            // of different FSTCDATE values never share a document.
            var list = pageData.GroupBy(d => d["FSTCDATE"]);//按采集时间分组
            foreach (var group in list)
            {
                // myBehaviors is passed by ref and appended to, so the documents of all groups
                // collect in one list.
                AppendUserBehavior(prod_inst_code, regCode, group, ref myBehaviors);
            }
            //删除采集好的数据
            CollectorHelper.DeleteReadRows(ctx, "T_BAS_UIPATTERNSTATISTIC", pageData);
            return myBehaviors;
        }

        /// <summary>
        /// 添加到用户上报行为集合
        /// </summary>
        /// <param name="group">分组中，每50条数据，就提交一次 </param>
        /// <param name="userBehaviors">行为集合</param>
        private void AppendUserBehavior(string prod_inst_code,string regCode, IGrouping<object, DynamicObject> group, ref List<UserBehavior> userBehaviors)
        {            
            // rowCount runs across the whole group, and every 50th row flushes the current array;
            // 120 rows for one date give documents of 50, 50 and 20 entries.
            int rowCount = 0;
            JSONArray contents = new JSONArray();
            foreach (DynamicObject d in group)
            {
                rowCount++;
                JSONObject content = new JSONObject();
                content.Add("userid",Convert.ToInt64(d["FUSERID"]));
                // Only the passport column is null-checked and becomes an empty string; user ID,
                // client type and UI pattern go straight through Convert.
                content.Add("kdpassportid",d["FPASSPORTID"]==null? "":Convert.ToString(d["FPASSPORTID"]));
                content.Add("clienttype", Convert.ToInt32(d["FCLIENTTYPE"]));
                content.Add("uipattern", Convert.ToInt32(d["FUIPATTERN"]));
                contents.Add(content);
                if (rowCount % 50 == 0)
                {                    
                    JSONObject docContent = new JSONObject();
                    docContent.Add("productregno", regCode);
                    docContent.Add("prodinstcode", prod_inst_code);
                    // stcdate holds the raw FSTCDATE group key as read, with no formatting.
                    docContent.Add("stcdate", group.Key);
                    docContent.Add("contents", contents);                   
                    userBehaviors.Add(new UserBehavior
                    {
                        InfoCollector = InfoCollectorEnum.UIPattern,
                        Content = docContent.ToJSONString()
                    });
                    contents = new JSONArray();    //数据已满至数组中，需要重新初始化一个数组，保证数组中的记录不会超过50条
                }
            }
            // Sends the remainder; when the group size is an exact multiple of 50 the array is
            // empty here, so 100 rows give exactly two documents.
            if (contents.Count > 0)    //剩余不足50条的记录一并添加到数据集中
            {
                JSONObject lastdocContent = new JSONObject();
                lastdocContent.Add("productregno", regCode);
                lastdocContent.Add("prodinstcode", prod_inst_code);
                lastdocContent.Add("stcdate", group.Key);
                lastdocContent.Add("contents", contents);
                userBehaviors.Add(new UserBehavior
                {
                    InfoCollector = InfoCollectorEnum.UIPattern,
                    Content = lastdocContent.ToJSONString()
                });
            }
        }

    }
}
