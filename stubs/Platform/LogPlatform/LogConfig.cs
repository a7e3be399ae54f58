// Stand-in for the platform's LogConfig (the log system parameters): its switches and keep-days come from the
// settings file, section "LogConfig" (e.g. "LogConfig": { "PlugInLogKeepDays": 30 }).
using Kingdee.BOS.Stubs;

namespace Kingdee.BOS.LogPlatform
{
    public static partial class LogConfig
    {
        private static bool Switch(string name, bool defaultValue) { return Settings.Get("LogConfig." + name, defaultValue); }
        private static int Days(string name) { return Settings.Get("LogConfig." + name, 30); }

        public static bool GetLayoutLogAutoClearEnabled(Context ctx) { return Switch("LayoutLogAutoClearEnabled", true); }
        public static bool GetPlugInLogAutoClearEnabled(Context ctx) { return Switch("PlugInLogAutoClearEnabled", true); }
        public static bool GetWebApiLogAutoClearEnabled(Context ctx) { return Switch("WebApiLogAutoClearEnabled", true); }
        public static bool GetScheduleLogAutoClearEnabled(Context ctx) { return Switch("ScheduleLogAutoClearEnabled", true); }
        public static bool GetKeepWebApiErrorLog(Context ctx) { return Switch("KeepWebApiErrorLog", false); }
        public static bool GetKeepScheduleErrorLog(Context ctx) { return Switch("KeepScheduleErrorLog", false); }
        public static bool GetKeepScheduleMonitorLog(Context ctx) { return Switch("KeepScheduleMonitorLog", false); }
        public static int GetLayoutLogKeepDays(Context ctx) { return Days("LayoutLogKeepDays"); }
        public static int GetPlugInLogKeepDays(Context ctx) { return Days("PlugInLogKeepDays"); }
        public static int GetWebApiLogKeepDays(Context ctx) { return Days("WebApiLogKeepDays"); }
        public static int GetScheduleLogKeepDays(Context ctx) { return Days("ScheduleLogKeepDays"); }
    }
}
