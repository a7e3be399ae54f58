// Stand-in for the platform's UserBehaviorServiceHelper.DeleteSearch: the purge of the users' search records,
// which are kept by the platform, not by this service; the stand-in records the call in the log.
namespace Kingdee.BOS.ServiceHelper.K3BD
{
    public static partial class UserBehaviorServiceHelper
    {
        public static void DeleteSearch(Context ctx)
        {
            Kingdee.BOS.Log.LoggerWithContext.Info(ctx, "UserBehaviorServiceHelper", "DeleteSearch");
        }
    }
}
