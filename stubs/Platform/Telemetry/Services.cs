// Stand-in for the platform services that usage-data collection calls: ICloudAnalyseDataService, IDataCenterService
// (the registration code is always "none"), DataCenterService, the product model, PlugInUtil, the passport and
// application constants, RecursionLimitUtils, the published product version.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.Stubs;

namespace Kingdee.BOS.Contracts
{
    public interface ICloudAnalyseDataService
    {
        JSONObject GetCloudValidateInfo(Context ctx, JSONObject icInfoConfig, bool isConnectInternet, string ip);
        JSONObject GetSendInfo(Context ctx, JSONObject icInfoConfig, bool isConnectInternet);
        JSONObject GetICConfigFromService(Context ctx);
        JSONArray GenSendParameters(Context ctx);
        void SaveCouterInfo(Context ctx, List<CounterInfo> counterInfos, bool isValidate = true);
        void SaveUserBehaviors(Context ctx, List<UserBehavior> behaviors);
    }

    public interface IDataCenterService
    {
        bool NeedContinueSend(Context ctx, bool force);
        string GetCloudValidatePara(Context ctx);
        string GetUserRegistrationCode(Context ctx, bool flag);
        string GetSoftwareUniqueCode(Context ctx);
        string GetProductVersion(Context ctx);
    }

    public interface IUserService { }
}

namespace Kingdee.BOS.Stubs
{
    /// <summary>The data-center service: no registration code exists, so every check against it refuses.</summary>
    public partial class DataCenterServiceStandIn : IDataCenterService
    {
        public string GetUserRegistrationCode(Context ctx, bool flag) { return null; }
        public string GetSoftwareUniqueCode(Context ctx) { return Settings.Get("SoftwareUniqueCode", ""); }
        public string GetProductVersion(Context ctx) { return Settings.Get("ProductVersion", ""); }
    }

    public partial class UserServiceStandIn : IUserService { }
}

namespace Kingdee.BOS.ServiceHelper
{
    public static partial class DataCenterService
    {
        /// <summary>The data center that the session belongs to.</summary>
        public static object GetGlobalDCIDByContext(Context ctx) { return ctx.DBId; }

        public static string GetUserRegistrationCode(Context ctx, bool flag)
        {
            return Kingdee.BOS.App.ServiceHelper.GetService<IDataCenterService>().GetUserRegistrationCode(ctx, flag);
        }
    }
}

namespace Kingdee.BOS.VerificationHelper
{
    public partial class KDProductInfo
    {
        public bool IsPublicCloud { get; set; }
        public string K3CloudProductInstanceID { get; set; }
    }

    public partial class ProductModelContainer
    {
        public KDProductInfo KDProduct { get; set; }
    }

    public static partial class ProductModelContainerFactory
    {
        /// <summary>The product of this server: public cloud and instance id from the settings.</summary>
        public static ProductModelContainer TryGetCurrent(Context ctx)
        {
            return new ProductModelContainer
            {
                KDProduct = new KDProductInfo
                {
                    IsPublicCloud = Settings.Get("IsPublicCloud", false),
                    K3CloudProductInstanceID = Settings.Get("ProductInstanceId", "")
                }
            };
        }
    }
}

namespace Kingdee.BOS.Core.DataCenter
{
    public static partial class DataCenterProductInfo
    {
        public static string PublishedProductVersion { get { return Settings.Get("ProductVersion", ""); } }
    }
}

namespace Kingdee.BOS.Core.Const
{
    public static partial class PassportConst
    {
        public static string ClientId { get { return Settings.Get("Passport.ClientId", ""); } }
        public static string ClientSecret { get { return Settings.Get("Passport.ClientSecret", ""); } }
    }

    public static partial class ApplicationConst
    {
        /// <summary>The application-state key of a database's list of users that send usage data.</summary>
        public static string GetDBSendUserExpaInfo(string dbId) { return "DBSendUserExpaInfo_" + dbId; }
    }
}

namespace Kingdee.BOS.Core.Util
{
    public static partial class PlugInUtil<T> where T : class
    {
        /// <summary>Creates the named type ("Namespace.Type" or "Namespace.Type, Assembly") with its parameterless constructor.</summary>
        public static T CreatePlugIn(string typeName)
        {
            Type type = Type.GetType(typeName)
                ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null);
            if (type == null) throw new TypeLoadException("Plug-in type not found: " + typeName);
            return (T)Activator.CreateInstance(type);
        }
    }
}

namespace Kingdee.BOS.Util
{
    public static partial class RecursionLimitUtils
    {
        /// <summary>Counts one more level and throws past the limit.</summary>
        public static void Run(ref int depth, int limit, string name, object state)
        {
            depth++;
            if (depth > limit) throw new InvalidOperationException(string.Format("{0}: recursion deeper than {1}", name, limit));
        }
    }
}
