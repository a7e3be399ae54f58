// Stand-in support: the settings file that the host example and the stand-ins read (not a platform type).
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Kingdee.BOS.Stubs
{
    /// <summary>Reads settings.json (path from KD_SETTINGS, else beside the program); tests may set values.</summary>
    public static class Settings
    {
        private static JObject data;
        private static readonly object locker = new object();

        public static JObject Data
        {
            get
            {
                lock (locker)
                {
                    if (data == null)
                    {
                        string path = Environment.GetEnvironmentVariable("KD_SETTINGS");
                        if (string.IsNullOrEmpty(path)) path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json");
                        data = File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
                    }
                    return data;
                }
            }
        }

        public static string Get(string key, string defaultValue = null)
        {
            JToken t = Data.SelectToken(key);
            return t == null || t.Type == JTokenType.Null ? defaultValue : t.ToString();
        }

        public static T Get<T>(string key, T defaultValue)
        {
            JToken t = Data.SelectToken(key);
            return t == null || t.Type == JTokenType.Null ? defaultValue : t.ToObject<T>();
        }

        public static void Set(string key, object value)
        {
            lock (locker)
            {
                JObject o = Data;
                string[] parts = key.Split('.');
                for (int i = 0; i < parts.Length - 1; i++)
                {
                    if (!(o[parts[i]] is JObject)) o[parts[i]] = new JObject();
                    o = (JObject)o[parts[i]];
                }
                o[parts[parts.Length - 1]] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
            }
        }

        public static void Load(JObject settings)
        {
            lock (locker) { data = settings; }
        }

        /// <summary>A folder named by a setting (relative to the working folder), created when missing.</summary>
        public static string Folder(string key, string defaultName)
        {
            string dir = Path.GetFullPath(Get(key, defaultName));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
