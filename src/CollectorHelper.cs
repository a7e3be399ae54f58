using Kingdee.BOS.VerificationHelper;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Core.Enums;

namespace Kingdee.BOS.App.LogService
{
    public class CollectorHelper
    {
        public static ProductExtendInfo GetProductInfo(Context ctx)
        {
            ProductExtendInfo productExInfo = new ProductExtendInfo();
            ProductModelContainer proModelInfo = ProductModelContainerFactory.TryGetCurrent(ctx);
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
    }

    public class ProductExtendInfo
    {
        public string ProductInstanceID { get; set; }
        public string RegistrationCode { get; set; }
        public string ProductVer { get; set; }
    }
}
