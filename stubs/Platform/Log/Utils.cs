// Stand-in for the platform's utilities that the operation-log service calls: string and object helpers and the
// JSON converter.
using System;
using Newtonsoft.Json;

namespace Kingdee.BOS.Util
{
    public static partial class StringUtils
    {
        public static bool IsEmpty(string value) { return string.IsNullOrEmpty(value); }

        public static bool IsNullOrEmpty(this string value) { return string.IsNullOrEmpty(value); }

        /// <summary>At most length characters from start (an empty string past the end).</summary>
        public static string SubStr(string value, int start, int length)
        {
            if (string.IsNullOrEmpty(value) || start >= value.Length) return string.Empty;
            return value.Substring(start, Math.Min(length, value.Length - start));
        }

        /// <summary>The KSQL subquery over a split parameter list: `select /*+ cardinality(b n) */ FID from table(fn_StrSplit(@p, ',', type)) b`.</summary>
        public static string GetSqlWithCardinality(int cardinality, string paramName, int type, bool distinct)
        {
            return string.Format("select /*+ cardinality(b {0}) */ {1}b.FID from table(fn_StrSplit({2}, ',', {3})) b",
                cardinality, distinct ? "distinct " : string.Empty, paramName, type);
        }
    }

    public static partial class ObjectUtils
    {
        public static bool IsNullOrEmpty(object value) { return GetString(value).Length == 0; }
    }
}

namespace Kingdee.BOS.KDThread
{
    public partial class AsynResult
    {
        public bool Success { get { return Exception == null; } }
    }
}

namespace Kingdee.BOS.JSON
{
    public static partial class KDObjectConverter
    {
        public static T DeserializeObject<T>(string json) { return JsonConvert.DeserializeObject<T>(json); }
    }
}
