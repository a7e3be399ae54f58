/*
 * Declares the collector keyed "IDEBehavior", which gathers nothing on its own: direct collection
 * adds no behaviors, background collection returns null, and AdjustContent returns its content
 * unchanged.
 */
using Kingdee.BOS.Log;
using System.Collections.Generic;

namespace Kingdee.BOS.App.LogService
{
    internal class IDEBehaviorCollector : IInfoCollector
    {
        public string InfoCollectorKey => "IDEBehavior";

        public InfoCollectorEnum InfoCollector => InfoCollectorEnum.IDEBehavior;

        public bool IsCollectByManager => true;

        public void CollectDirectly(Context ctx, List<UserBehavior> behaviors)
        {
        }

        public object AdjustContent(object content)
        {
            return content;
        }

        public List<UserBehavior> CollectInBackground(Context ctx, List<CollectorConfig> configs)
        {
            return null;
        }
    }
}
