// Stand-in for platform helpers: LocaleValue (a text by locale), Util's SequentialGuid, StringUtils and CacheUtil
// (an in-process cache), Resource's ResManager, ServiceHelper's DataCenterService (IsPublicCloud from the setting
// of that name).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Kingdee.BOS.Stubs;

namespace Kingdee.BOS
{
    public partial class LocaleValue
    {
        private readonly Dictionary<int, string> values = new Dictionary<int, string>();

        public string this[int lcid]
        {
            get { string v; return values.TryGetValue(lcid, out v) ? v : null; }
            set { values[lcid] = value; }
        }

        public bool TryGetValue(int lcid, out string value) { return values.TryGetValue(lcid, out value); }

        /// <summary>The text in the current UI locale, else the first non-blank one, else "".</summary>
        public override string ToString()
        {
            string v;
            if (values.TryGetValue(CultureInfo.CurrentUICulture.LCID, out v) && !string.IsNullOrWhiteSpace(v)) return v;
            return values.Values.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "";
        }
    }
}

namespace Kingdee.BOS.Util
{
    public static partial class SequentialGuid
    {
        public static Guid NewGuid() { return Guid.NewGuid(); }
    }

    public static partial class StringUtils
    {
        public static bool IsNullOrEmptyOrWhiteSpace(this string value) { return string.IsNullOrWhiteSpace(value); }
    }

    public static partial class CacheUtil
    {
        private static readonly ConcurrentDictionary<string, object> cache = new ConcurrentDictionary<string, object>();

        public static object GetCache(string dbId, string region, string key)
        {
            object v;
            return cache.TryGetValue(dbId + "|" + region + "|" + key, out v) ? v : null;
        }

        public static void SetCache(string dbId, string region, string key, object value)
        {
            cache[dbId + "|" + region + "|" + key] = value;
        }
    }
}

namespace Kingdee.BOS.Resource
{
    public enum SubSystemType { BOS, WEB }

    public static partial class ResManager
    {
        /// <summary>The text itself (the stand-in has no resource tables).</summary>
        public static string LoadKDString(string text, string id, SubSystemType subSystem) { return text; }
    }
}

namespace Kingdee.BOS.ServiceHelper
{
    public static partial class DataCenterService
    {
        public static bool IsPublicCloud() { return Settings.Get("IsPublicCloud", false); }
    }
}
