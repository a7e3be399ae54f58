// Stand-in for the data center's genuine-check members of IDataCenterService (NeedContinueSend,
// GetCloudValidatePara). The genuine check itself is the cloud's: its replacement always refuses.
using Newtonsoft.Json.Linq;

namespace Kingdee.BOS.Stubs
{
    public partial class DataCenterServiceStandIn
    {
        /// <summary>The genuine check is never passed, so one is always still due.</summary>
        public bool NeedContinueSend(Context ctx, bool force) { return true; }

        /// <summary>The genuine check's request: what the server knows of itself, as plain JSON (no key, nothing
        /// encoded); the registration code is none.</summary>
        public string GetCloudValidatePara(Context ctx)
        {
            return new JObject
            {
                ["dbid"] = ctx.DBId,
                ["softwareCode"] = GetSoftwareUniqueCode(ctx),
                ["productVersion"] = GetProductVersion(ctx),
                ["regCode"] = GetUserRegistrationCode(ctx, true)
            }.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
