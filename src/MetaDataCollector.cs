/*
 * Implements the info collector contract without gathering data: Collect, PrePare and
 * CollectDirectly return at once, AdjustContent passes content through unchanged, and
 * CollectInBackground returns null.
 */
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using System;
using System.Collections.Generic;
using Kingdee.BOS;

namespace Kingdee.BOS.App.LogService
{
    class MetaDataCollector : IInfoCollector
    {
        public void Collect(Context ctx, JSONArray result)
        {
        }

        public void PrePare(Context ctx, JSONObject param, string lic)
        {
        }

        public string InfoCollectorKey
        {
            get { throw new NotImplementedException(); }
        }

        public InfoCollectorEnum InfoCollector
        {
            get { throw new NotImplementedException(); }
        }

        public bool IsCollectByManager
        {
            get { throw new NotImplementedException(); }
        }

        public void CollectDirectly(Context ctx, List<UserBehavior> behaviors)
        {
        }

        /// <summary>
        /// Returns the same object it was given, leaving the caller's content as it was.
        /// </summary>
        public object AdjustContent(object content)
        {
            return content;
        }

        /// <summary>
        /// Returns null rather than an empty list.
        /// </summary>
        public List<UserBehavior> CollectInBackground(Context ctx, List<CollectorConfig> configs)
        {
            return null;
        }
    }
}
