// Stand-in for the platform's ObjectUtils, StringUtils and TimeServiceHelper: the members the statistics jobs call.
using System;

namespace Kingdee.BOS.Util
{
    public static partial class ObjectUtils
    {
        /// <summary>True for null, DBNull and blank text.</summary>
        public static bool IsNullOrEmptyOrWhiteSpace(object value)
        {
            return value == null || value is DBNull || string.IsNullOrWhiteSpace(value.ToString());
        }

        /// <summary>"" for null and DBNull, else the value's text.</summary>
        public static string GetString(object value)
        {
            return value == null || value is DBNull ? "" : value.ToString();
        }
    }

    public static partial class StringUtils
    {
        public static bool EqualsIgnoreCase(this string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}

namespace Kingdee.BOS.ServiceHelper
{
    public static partial class TimeServiceHelper
    {
        /// <summary>The application server's clock.</summary>
        public static DateTime GetSystemDateTime(Context ctx) { return DateTime.Now; }
    }
}
