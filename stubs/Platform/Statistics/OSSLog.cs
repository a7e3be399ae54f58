// Stand-in for the platform's OSS log upload (IOSLogService) and its log models and enums: IsOpen comes from the
// settings (OSSLog.IsOpen), and each Put is written as one JSON file in the folder OSSLog.Folder, keeping what was sent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Kingdee.BOS.BusinessEntity.OSS.Enums;
using Kingdee.BOS.BusinessEntity.OSS.LogModel;
using Kingdee.BOS.Stubs;
using Newtonsoft.Json;

namespace Kingdee.BOS.BusinessEntity.OSS.Enums
{
    public enum LogType { ErpLogItemSetting, UserLoginLogout }
}

namespace Kingdee.BOS.BusinessEntity.OSS.LogModel
{
    public partial class BaseLogInfo
    {
        public BaseLogInfo(int logItem) { LogItem = logItem; }
        public int LogItem { get; set; }
    }

    public partial class TableRowCountsLog : BaseLogInfo
    {
        public TableRowCountsLog(int logItem) : base(logItem) { }
        public long TotleCount { get; set; }
        public string TableName { get; set; }
        public string DBId { get; set; }
        public string DBName { get; set; }
    }

    public partial class UserLoginLogoutLog : BaseLogInfo
    {
        public UserLoginLogoutLog(int logItem) : base(logItem) { }
        public int ID { get; set; }
        public string KDPassportId { get; set; }
        public long UserId { get; set; }
        public string LoginTime { get; set; }
        public string LogoffTime { get; set; }
        public int OrgId { get; set; }
        public string IP { get; set; }
    }

    public partial class ErpUserInfoLog : BaseLogInfo
    {
        public ErpUserInfoLog(int logItem) : base(logItem) { }
        public string UserAccount { get; set; }
        public string Name { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string PassportId { get; set; }
        public string OrgList { get; set; }
        public string RoleList { get; set; }
        public string GroupList { get; set; }
    }
}

namespace Kingdee.BOS.Contracts.OSS
{
    public interface IOSLogService
    {
        bool IsOpen(Context ctx, LogType logType, int logItem);
        void Put(Context ctx, List<BaseLogInfo> logs);
        void Put(Context ctx, BaseLogInfo log);
    }
}

namespace Kingdee.BOS.Stubs
{
    /// <summary>The OSS upload: one file per Put, {"Type": element type, "Logs": [...]}, named in the order of the calls.</summary>
    public class OSLogService : Kingdee.BOS.Contracts.OSS.IOSLogService
    {
        private static int sequence;

        public bool IsOpen(Context ctx, LogType logType, int logItem)
        {
            return Settings.Get("OSSLog.IsOpen", true);
        }

        public void Put(Context ctx, List<BaseLogInfo> logs)
        {
            Write(logs.Count > 0 ? logs[0].GetType().Name : "BaseLogInfo", logs);
        }

        public void Put(Context ctx, BaseLogInfo log)
        {
            Write(log.GetType().Name, new List<BaseLogInfo> { log });
        }

        private static void Write(string type, List<BaseLogInfo> logs)
        {
            string dir = Settings.Folder("OSSLog.Folder", "oss-logs");
            string name = string.Format("{0:yyyyMMddHHmmssfff}-{1:D6}-{2}.json", DateTime.Now, Interlocked.Increment(ref sequence), type);
            File.WriteAllText(Path.Combine(dir, name), JsonConvert.SerializeObject(new { Type = type, Logs = logs }, Formatting.Indented));
        }
    }
}
