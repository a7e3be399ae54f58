using System.Collections.Generic;
using Kingdee.BOS.Log;

namespace Kingdee.BOS.App.LogService.Collector
{
    /// <summary>
    /// Registered under SpecialBillCount. Nothing in the code names the bills or tables it counts,
    /// so it collects nothing.
    /// </summary>
    public class SpecialBillDataCollector : IInfoCollector
    {
        public InfoCollectorEnum InfoCollector => InfoCollectorEnum.SpecialBillCount;

        public bool IsCollectByManager => false;

        public void CollectDirectly(Context ctx, List<UserBehavior> behaviors)
        {
        }

        public object AdjustContent(object content)
        {
            return content;
        }

        public List<UserBehavior> CollectInBackground(Context ctx, List<CollectorConfig> configs)
        {
            return new List<UserBehavior>();
        }
    }
}
