/*
 * Uploads client-type login statistics: it reads up to 540000 rows, groups them by FSTCDATE and
 * turns each group into JSON UserBehavior batches of at most 50 rows. It then deletes the rows it
 * read. Each batch carries a registration code and the product instance code. The registration
 * code is the tenant ID on public cloud and comes from the data center service otherwise. Only
 * CollectInBackground does work; direct collection is empty and AdjustContent returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.App.LogService.Collector
{
    public class ClientTypeCollector : IInfoCollector
    {
        public InfoCollectorEnum InfoCollector
        {
            get
            {
                return InfoCollectorEnum.ClientTypeStastic;
            }
        }

        #region IInfoCollector 成员

        public bool IsCollectByManager
        {
            get { return false; }
        }

        public object AdjustContent(object content)
        {
            // Returns null whatever content is passed.
            return null;
        }

        public void CollectDirectly(Context ctx, List<UserBehavior> behaviors)
        {

        }

        public List<UserBehavior> CollectInBackground(Context ctx, List<CollectorConfig> configs)
        {
            List<UserBehavior> userBehaviors = new List<UserBehavior>();

            Kingdee.BOS.VerificationHelper.ProductModelContainer container = Kingdee.BOS.VerificationHelper.ProductModelContainerFactory.TryGetCurrent(ctx);
            bool isPublicCloud = container.KDProduct.IsPublicCloud;
            String prod_inst_code = container.KDProduct.K3CloudProductInstanceID;//实例code
            IDataCenterService service = ServiceHelper.GetService<IDataCenterService>();
            string regCode = string.Empty;
            // On public cloud the tenant ID stands in for the registration code; elsewhere the
            // service supplies it.
            if (isPublicCloud)
            {//公有云赛富链上下文获取tenantId,开发环境取本地上下文的regCode
                regCode = ctx.TenantId;
            }
            else
            {
                regCode = service.GetUserRegistrationCode(ctx, false);
            }
            IDBService dbService = ServiceFactory.GetDBService(ctx);

            //只取540000条数据上传，超出一起上传的数据量[5M]在ue转发服务端无法接受。
            //改为540000条数据发送完成后再删除，防止出错数据无法恢复
            string sql = "select top 540000 FID, FUSERID, FPASSPORTID, FCLIENTTYPE, FAUTHENTICATIONTYPE, FSTCDATE from T_BAS_CLIENTTYPESTATISTIC order by FID asc";
            // Rows arrive in ascending FID order, so rows inside each date group keep that order.
            var staticData = dbService.ExecuteDynamicObject(ctx, sql).GroupBy(g => g["FSTCDATE"]);
           
            foreach (var item in staticData)
            {
                AppendUserBehavior(prod_inst_code, regCode, item, ref userBehaviors);
            }

            //删除540000条取出数据
            // Only up to the largest FID read above, so rows stored meanwhile stay for the next run.
            CollectorHelper.DeleteReadRows(ctx, "T_BAS_CLIENTTYPESTATISTIC", staticData.SelectMany(g => g));

            return userBehaviors;
        }

        /// <summary>
        /// Emits one behavior per full 50 rows plus one for any remainder. For example, 120 rows
        /// for a date give batches of 50, 50 and 20; exactly 100 rows give two, because the
        /// remainder is empty.
        /// </summary>
        private void AppendUserBehavior(string prod_inst_code, string regCode, IGrouping<Object, DynamicObject> group, ref List<UserBehavior> userBehaviors)
        {
            int i = 0;
            JSONArray contentArray = new JSONArray();
            foreach (var item in group)
            {
                i++;
                JSONObject content = new JSONObject();
                content.Add("userid", Convert.ToInt64(item["FUSERID"]));
                // A null passport ID is sent as an empty string instead of null.
                content.Add("kdpassportid", item["FPASSPORTID"] == null ? "" : Convert.ToString(item["FPASSPORTID"]));
                content.Add("clienttype", Convert.ToInt32(item["FCLIENTTYPE"]));
                content.Add("authtype", Convert.ToInt32(item["FAUTHENTICATIONTYPE"]));
                contentArray.Add(content);
                // Uses the running count i, not the array size, to decide when a batch of 50 is
                // full.
                if (i % 50 == 0)
                {
                    JSONObject model = new JSONObject();
                    model.Add("productregno", regCode);
                    model.Add("prodinstcode", prod_inst_code);
                    model.Add("stcdate", group.Key);
                    model.Add("contents", contentArray);
                    userBehaviors.Add(new UserBehavior
                    {
                        InfoCollector = InfoCollectorEnum.ClientTypeStastic,
                        Content = model.ToJSONString()
                    });
                    // A fresh array is started so the batch just emitted keeps its own contents.
                    contentArray = new JSONArray();
                }
                
            }
            // Sends the remaining rows that did not fill a batch of 50; a group whose size is a
            // multiple of 50 skips this.
            if(contentArray.Count>0)
            {
                JSONObject model = new JSONObject();
                model.Add("productregno", regCode);
                model.Add("prodinstcode", prod_inst_code);
                model.Add("stcdate", group.Key);
                model.Add("contents", contentArray);
                userBehaviors.Add(new UserBehavior
                {
                    InfoCollector = InfoCollectorEnum.ClientTypeStastic,
                    Content = model.ToJSONString()
                });
                
            }

        }

        #endregion
    }
}
