/*
 * Collects counts of online actions from T_BAS_ONLINEACTIONSTATISTIC, grouped by action type and
 * statistic date. Each group becomes one UserBehavior tagged with the registration code, the
 * product instance code and today's date. The whole table is then emptied, so each run sends only
 * what has built up since the last run.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.BusinessEntity.ctAlleviate;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Util;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Orm.Metadata.EntityElement;
using Kingdee.BOS.ServiceFacade.KDServiceFx.DataLog.DataCollector.Model;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.BOS.VerificationHelper;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kingdee.BOS.App.LogService.Collector
{
    /// <summary>
    /// 在线操作信息收集器
    /// </summary>
    internal class OnlineActionCollector : IInfoCollector
    {


        public InfoCollectorEnum InfoCollector
        {
            get
            {
                return InfoCollectorEnum.CU_OnlineActionEvent;
            }
        }

        public bool IsCollectByManager
        {
            get
            {
                // Returns false, unlike the online-user collector, so the manager does not call
                // this collector for it.
                return false;//收集器不再后台运行，而是作为任务由任务收集
            }
        }


        public object AdjustContent(Object content)
        {
            //已在收集器内进行了内容组织
            return null;
        }

        public void CollectDirectly(Context ctx, List<UserBehavior> behaviors)
        {
            //此数据采集不主动调用，需结合其它信息采集器，由批量功能进行采集                  
        }

        public List<UserBehavior> CollectInBackground(Context ctx, List<CollectorConfig> configs)
        {
            List<UserBehavior> behaviors = new List<UserBehavior>();

            ProductModelContainer productModel = ProductModelContainerFactory.TryGetCurrent(ctx);
            bool isPUBC = productModel.KDProduct.IsPublicCloud;//是否公有云
            string prodInstCode = productModel.KDProduct.K3CloudProductInstanceID;//产品实例编码
            IDataCenterService dataCenterService = ServiceHelper.GetService<IDataCenterService>();//获取注册码、租户编码
            string regCode = string.Empty;
            // Public cloud uses the tenant id as the registration code; otherwise the data center
            // service supplies it.
            if (isPUBC)
            {
                regCode = ctx.TenantId;
            }
            else
            {
                regCode = dataCenterService.GetUserRegistrationCode(ctx, false);
            }

            var dbService = ServiceFactory.GetDBService(ctx);
            var sql = " select FACTIONTYPE, FSTCDATE, count(1) as counts from T_BAS_ONLINEACTIONSTATISTIC group by FACTIONTYPE, FSTCDATE ";
            DynamicObjectCollection rows = dbService.ExecuteDynamicObject(ctx, sql);
            foreach (DynamicObject row in rows)
            {
                var jsonObject = new JSONObject();
                jsonObject["actionType"] = Convert.ToInt32(row["FACTIONTYPE"].ToString());//操作类型
                jsonObject["date"] = Convert.ToString(row["FSTCDATE"]);//统计日期
                jsonObject["counts"] = Convert.ToInt32(row["counts"]);//点击次数

                jsonObject["productregno"] = regCode;
                jsonObject["prodinstcode"] = prodInstCode;
                // "stcDate" is the day of collection, while "date" holds the stored statistic
                // date, which can be earlier.
                jsonObject["stcDate"] = DateTime.Today.ToString("yyyyMMdd");//采集当天数据
                behaviors.Add(new UserBehavior()
                {
                    InfoCollector = this.InfoCollector,
                    Content = jsonObject.ToJSONString()
                });
            }

            // Runs after all rows are turned into records; it has no filter, so it clears the
            // entire table, not just the grouped rows read above.
            string sqlDel = " delete from T_BAS_ONLINEACTIONSTATISTIC ";
            dbService.Execute(ctx, sqlDel);
            return behaviors;
        }
    }
}
