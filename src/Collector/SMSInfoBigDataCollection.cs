using System.Collections.Generic;
using Kingdee.BOS.Log;

namespace Kingdee.BOS.App.LogService.Collector
{
    /// <summary>
    /// Registered under SMSInfo. No SMS source exists in this service, so it collects nothing.
    /// </summary>
    public class SMSInfoBigDataCollection : IInfoCollector
    {
        public InfoCollectorEnum InfoCollector => InfoCollectorEnum.SMSInfo;

        public bool IsCollectByManager => false;

        public void CollectDirectly(Context ctx, List<UserBehavior> behaviors)
        {
        }

        public object AdjustContent(object content)
        {
            return null;
        }

        public List<UserBehavior> CollectInBackground(Context ctx, List<CollectorConfig> configs)
        {
            return new List<UserBehavior>();
        }
    }
}
