/*
 * Static helpers for the collectors. They read the product identity (instance ID, registration
 * code and version), seed a JSON content object with those values, and delete statistic rows that
 * have already been read.
 */
using Kingdee.BOS.VerificationHelper;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Orm.DataEntity;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kingdee.BOS.App.LogService
{
    public class CollectorHelper
    {
        public static ProductExtendInfo GetProductInfo(Context ctx)
        {
            ProductExtendInfo productExInfo = new ProductExtendInfo();
            ProductModelContainer proModelInfo = ProductModelContainerFactory.TryGetCurrent(ctx);
            // On public cloud the tenant ID is used as the registration code; otherwise the code
            // comes from the data center service.
            bool isPulic = proModelInfo.KDProduct.IsPublicCloud;
            productExInfo.ProductInstanceID = proModelInfo.KDProduct.K3CloudProductInstanceID;
            IDataCenterService dataCenterService = ServiceHelper.GetService<IDataCenterService>();
            productExInfo.RegistrationCode = string.Empty;
            productExInfo.RegistrationCode = isPulic ? ctx.TenantId : dataCenterService.GetUserRegistrationCode(ctx, false);
            productExInfo.ProductVer = dataCenterService.GetProductVersion(ctx);

            return productExInfo;
        }

        public static JSONObject InitilazeUserBehaviorContent(ProductExtendInfo productExtendInfo)
        {
            JSONObject jsonObj = new JSONObject();
            jsonObj.Add("productregno", productExtendInfo.RegistrationCode);
            jsonObj.Add("productver", productExtendInfo.ProductVer);
            jsonObj.Add("prodinstcode", productExtendInfo.ProductInstanceID);
            return jsonObj;
        }

        /// <summary>
        /// Deletes a statistic table's rows up to the largest FID among the rows read, so rows stored
        /// after the read stay for the next run.
        /// </summary>
        public static void DeleteReadRows(Context ctx, string tableName, IEnumerable<DynamicObject> readRows)
        {
            // When no rows were read, DefaultIfEmpty gives 0 and only rows with FID <= 0 are
            // deleted. When the rows read have FIDs 3, 7 and 5, every row with FID <= 7 is
            // deleted. tableName is concatenated into the SQL text, so it must name a table that
            // has an FID column.
            long maxFid = readRows.Select(d => Convert.ToInt64(d["FID"])).DefaultIfEmpty(0).Max();
            Kingdee.BOS.App.Data.DBUtils.Execute(ctx, "delete from " + tableName + " where FID <= @MaxFid", new SqlParam("@MaxFid", KDDbType.Int64, maxFid));
        }
    }

    /// <summary>
    /// GetProductInfo fills this, and InitilazeUserBehaviorContent reads it.
    /// </summary>
    public class ProductExtendInfo
    {
        public string ProductInstanceID { get; set; }
        public string RegistrationCode { get; set; }
        public string ProductVer { get; set; }
    }
}
