// Stand-in for the platform's KDConfiguration: the server's configuration values, read from the settings file.
using Kingdee.BOS.Stubs;

namespace Kingdee.BOS
{
    public partial class KDConfiguration
    {
        private static readonly KDConfiguration current = new KDConfiguration();
        public static KDConfiguration Current { get { return current; } }

        private int? yunZhiJiaMsgClearTime;
        public int YunZhiJiaMsgClearTime
        {
            get { return yunZhiJiaMsgClearTime ?? Settings.Get("KDConfiguration.YunZhiJiaMsgClearTime", 2); }
            set { yunZhiJiaMsgClearTime = value; }
        }
        public bool IsStartWriteDebugLog { get { return Settings.Get("KDConfiguration.IsStartWriteDebugLog", false); } }
        public bool IsManagementSite { get { return Settings.Get("KDConfiguration.IsManagementSite", false); } }
        public int RecursionLevelLimit { get { return Settings.Get("KDConfiguration.RecursionLevelLimit", 100); } }
        public string KingdeeApiUrl { get { return Settings.Get("KDConfiguration.KingdeeApiUrl"); } }
        public string ComputeSiteUrl { get { return Settings.Get("KDConfiguration.ComputeSiteUrl"); } }
        public string ManagementSiteUrl { get { return Settings.Get("KDConfiguration.ManagementSiteUrl"); } }
        public string GenuineUrl { get { return Settings.Get("KDConfiguration.GenuineUrl"); } }

        /// <summary>An appSettings item of the server, null when absent.</summary>
        public string GetAppSettingItemValue(string key)
        {
            return Settings.Get("KDConfiguration.AppSettings." + key);
        }
    }
}
