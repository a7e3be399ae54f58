// Stand-in for the platform's usage-data consent (UserBehaviorServiceHelper.IsAgreed) and the finance user-list
// cache (IBigDataCollectService).
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.ServiceHelper.K3BD
{
    public static partial class UserBehaviorServiceHelper
    {
        /// <summary>The user-parameter key (user -1) under which the data center's consent is stored: "1" means agreed.</summary>
        public const string AgreementKey = "UserExperienceAgreement";

        /// <summary>Whether the data center agreed to usage-data collection, as stored in its database.</summary>
        public static bool IsAgreed(Context ctx)
        {
            string value = Kingdee.BOS.App.ServiceHelper.GetService<IUserParameterService>().Load(ctx, AgreementKey, -1, "");
            return value != null && value.Trim() == "1";
        }
    }
}

namespace Kingdee.BOS.Contracts.K3BD
{
    public interface IBigDataCollectService
    {
        DynamicObjectCollection QueryFinUserList(Context ctx);
        void DeleteFinUserList(Context ctx);
    }
}

namespace Kingdee.BOS.Stubs
{
    /// <summary>The finance user-list cache is kept by the finance modules, not by this service: it is empty here.</summary>
    public partial class BigDataCollectServiceStandIn : Kingdee.BOS.Contracts.K3BD.IBigDataCollectService
    {
        public DynamicObjectCollection QueryFinUserList(Context ctx) { return new DynamicObjectCollection(); }
        public void DeleteFinUserList(Context ctx) { }
    }
}
