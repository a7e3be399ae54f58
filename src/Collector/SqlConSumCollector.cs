/*
 * Turns the rows of one SQL query into usage records for the SqlConSum channel, and only during
 * background collection. CollectDirectly does nothing, AdjustContent returns its input unchanged,
 * and IsCollectByManager is false. CollectInBackground checks the first entry of the first config,
 * runs Utils.sqlConSumSql through DBUtils on the given Context, and copies three columns of each
 * row into a JSON string.
 */
using System;
using System.Collections.Generic;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.App.LogService.Collector
{
    /// <summary>
    /// Reports yesterday's SQL timings (Utils.sqlConSumSql), costliest first, one record per
    /// statement, when its config entry ({isopen, consum}) has isopen 1.
    /// </summary>
    public class SqlConSumCollector : IInfoCollector
    {
        public InfoCollectorEnum InfoCollector => InfoCollectorEnum.SqlConSum;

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
            var behaviors = new List<UserBehavior>();
            // A null or empty config list, or a first config with no entries, gives an empty list.
            // Later configs and later entries are never read.
            if (configs == null || configs.Count == 0 || configs[0].Config == null || configs[0].Config.Count == 0)
            {
                return behaviors;
            }
            var config = configs[0].Config[0] as JSONObject;
            int isOpen;
            // Any isopen other than 1 skips the query, and so does a missing key or an entry that
            // is not a JSONObject.
            if (config == null || !config.TryGetValue("isopen", 0, out isOpen) || isOpen != 1)
            {
                return behaviors;
            }
            foreach (DynamicObject row in DBUtils.ExecuteDynamicObject(ctx, Utils.sqlConSumSql))
            {
                var content = new JSONObject();
                content.Add("FSQL", row["FSQL"]);
                content.Add("FEXCUTETIME", row["FEXCUTETIME"]);
                content.Add("FTIMECOST", row["FTIMECOST"]);
                // Each row gives its own behavior, so a query that returns no rows gives an empty
                // list.
                behaviors.Add(new UserBehavior { InfoCollector = InfoCollectorEnum.SqlConSum, Content = content.ToJSONString() });
            }
            return behaviors;
        }
    }
}
