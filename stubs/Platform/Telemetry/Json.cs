// Stand-in for the platform's JSON types (Kingdee.BOS.JSON): JSONObject and JSONArray, over Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Kingdee.BOS.JSON
{
    public partial class JSONObject : Dictionary<string, object>
    {
        /// <summary>A missing key reads as null.</summary>
        public new object this[string key]
        {
            get { object v; return TryGetValue(key, out v) ? v : null; }
            set { base[key] = value; }
        }

        /// <summary>Nested objects and arrays become JSONObject and JSONArray; numbers long or double; dates stay text.</summary>
        public static JSONObject Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            return JsonText.FromToken(JsonText.Read(json)) as JSONObject;
        }

        /// <summary>A missing key gives def and false; a present one is converted to T (false and def if it cannot be).</summary>
        public bool TryGetValue<T>(string key, T def, out T value)
        {
            object raw;
            if (!TryGetValue(key, out raw)) { value = def; return false; }
            return JsonText.TryConvert(raw, def, out value);
        }

        public T GetValue<T>(string key)
        {
            T v;
            TryGetValue(key, default(T), out v);
            return v;
        }

        public string ToJSONString() { return JsonText.Write(this); }

        public override string ToString() { return ToJSONString(); }
    }

    public partial class JSONArray : List<object>
    {
        public JSONArray() { }
        public JSONArray(IEnumerable<object> items) : base(items) { }

        public static JSONArray Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            return JsonText.FromToken(JsonText.Read(json)) as JSONArray;
        }

        public new JSONArray GetRange(int index, int count) { return new JSONArray(base.GetRange(index, count)); }

        public string ToJSONString() { return JsonText.Write(this); }

        public override string ToString() { return ToJSONString(); }
    }

    internal static class JsonText
    {
        internal static JToken Read(string json)
        {
            using (var reader = new JsonTextReader(new System.IO.StringReader(json)) { DateParseHandling = DateParseHandling.None })
                return JToken.ReadFrom(reader);
        }

        internal static string Write(object o)
        {
            return JsonConvert.SerializeObject(o, new JsonSerializerSettings { DateFormatString = "yyyy-MM-dd HH:mm:ss" });
        }

        internal static object FromToken(JToken t)
        {
            switch (t.Type)
            {
                case JTokenType.Object:
                    var o = new JSONObject();
                    foreach (var p in (JObject)t) o[p.Key] = FromToken(p.Value);
                    return o;
                case JTokenType.Array:
                    return new JSONArray(((JArray)t).Select(FromToken));
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                default:
                    return ((JValue)t).Value;
            }
        }

        internal static bool TryConvert<T>(object raw, T def, out T value)
        {
            try
            {
                if (raw is T) { value = (T)raw; return true; }
                Type target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                if (raw == null)
                {
                    value = def;
                    return !target.IsValueType;
                }
                if (target == typeof(string)) { value = (T)(object)Convert.ToString(raw, CultureInfo.InvariantCulture); return true; }
                if (target == typeof(DateTime)) { value = (T)(object)Convert.ToDateTime(raw, CultureInfo.InvariantCulture); return true; }
                if (raw is JSONArray || raw is JSONObject) { value = def; return false; }
                value = (T)Convert.ChangeType(raw, target, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception)
            {
                value = def;
                return false;
            }
        }
    }
}
