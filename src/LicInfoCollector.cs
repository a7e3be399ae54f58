/*
 * Gathers licence information for the current account. IsReady limits collection to the 1st and
 * 15th of each month, at most once per day, using a static timestamp shared by all instances.
 * GetLicDetail fetches the registration and software codes once per instance, asks the management
 * site for licence details, and returns them with the product version and account id. The other
 * collector methods do nothing or return empty results.
 */
using Kingdee.BOS.Contracts;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.MC.ServiceFacade.KDServiceClient;
using System;
using System.Collections.Generic;

namespace Kingdee.BOS.App.LogService
{
    /// <summary>
    /// 授权信息收集器
    /// </summary>
    internal class LicInfoCollector : IInfoCollector
    {
        /// <summary>
        /// 上次上传日期
        /// </summary>
        private static DateTime dateTime = DateTime.MinValue;

        /// <summary>
        /// 产品注册码
        /// </summary>
        private string regCode = string.Empty;
        /// <summary>
        /// 软件唯一码
        /// </summary>
        private string softwareCode = string.Empty;
        private const string licSql = @"SELECT FCONTENT, FPACKAGEID, FDATE FROM T_BD_PRODUCTMODEL WHERE FID = @FID";
        /// <summary>
        /// 是否准备好收集
        /// </summary>
        /// <returns></returns>
        public bool IsReady()
        {
            DateTime dt = DateTime.Now;

            // Any day other than the 1st or 15th is refused.
            if (!(dt.Day == 1 || DateTime.Now.Day == 15))
            {
                return false;
            }

            // Refuses a second call within 24 hours; if it returned true at 09:00 on the 1st, a
            // call at 10:00 is refused, and the next success comes on the 15th.
            if (dateTime.AddDays(1) > DateTime.Now)
            {
                return false;
            }

            // Records this success, so every later caller sees it through the static field.
            dateTime = DateTime.Now;
            return true;
        }

        public JSONObject GetLicDetail(Context ctx)
        {
            JSONObject jsonObject = new JSONObject();
            IDataCenterService dataCenterService = ServiceHelper.GetService<IDataCenterService>();
            // Fetched lazily; if the service returns an empty string, it is fetched again on the
            // next call.
            if (this.regCode == string.Empty)
            {
                this.regCode = dataCenterService.GetUserRegistrationCode(ctx, true);
            }
            if (this.softwareCode == string.Empty)
            {
                this.softwareCode = dataCenterService.GetSoftwareUniqueCode(ctx);
            }

            ProductModelManagerProxy proxy = new ProductModelManagerProxy();
            proxy.HostURL = KDConfiguration.Current.ManagementSiteUrl;
            // The call goes to the management site URL set above, using the software code as the
            // key.
            var result = proxy.LoadLicRefInfo(ctx, this.softwareCode);
            string data = string.Empty;
            // On failure "LicInfo" stays an empty string instead of raising an error.
            if (result.Successful)
            {
                data = result.Result.ToJSONString();
            }

            jsonObject.Add("ProductVer", ctx.DisplayVersion);
            jsonObject.Add("Account", ctx.DBId);
            jsonObject.Add("LicInfo", data);
            return jsonObject;
        }

        public void PrePare(Context ctx, JSONObject param, string lic)
        {
            // no need

        }

        public string InfoCollectorKey
        {
            get
            {
                return "LicInfo";
            }
        }

        public InfoCollectorEnum InfoCollector
        {
            get
            {
               
                return InfoCollectorEnum.SYSInfoCollectorEvent;
            }
        }

        public bool IsCollectByManager
        {
            get
            {
                return
                    false;
            }
        }

        public void CollectDirectly(Context ctx, List<UserBehavior> behaviors)
        {
            //no need
        }

        public object AdjustContent(Object content)
        {
            return null;
        }


        public List<UserBehavior> CollectInBackground(Context ctx, List<CollectorConfig> configs)
        {
            List<UserBehavior> behaviors = new List<UserBehavior>();

            // Always returns an empty list, so background collection produces no records for this
            // collector.
            return behaviors;
        }
    }
}
