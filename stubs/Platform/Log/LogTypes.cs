// Stand-in for the platform's operation-log types: LogObject, OperatingEnvironment, the backup rule (OperateLogRule),
// the backup outcome (BackupResult), FormConst, and the log-service contract ILogService.
using System.Collections.Generic;

namespace Kingdee.BOS.Core.Log
{
    /// <summary>Values of the environment enum (T_META_FORMENUMITEM FID 6e38ee01-…); the backup notes write '3'.</summary>
    public enum OperatingEnvironment
    {
        Background = 3
    }

    public partial class LogObject
    {
        public string SubSystemId { get; set; }
        public string Description { get; set; }
        public OperatingEnvironment Environment { get; set; }
        public string ObjectTypeId { get; set; }
        public string OperateName { get; set; }
        public long BizOrgId { get; set; }
        public string pkValue { get; set; }
        public string EncodeId { get; set; }
        public double? TimeConsuming { get; set; }
    }

    public partial class OperateLogRule
    {
        public bool enableFileBackup { get; set; }
        public bool backToFileServer { get; set; }
        public int backupDay { get; set; }
        public string backupPath { get; set; }
        public bool backUpRightNow { get; set; }
        public int backupTime { get; set; }
        public int backupToLogTime { get; set; }
        public bool enableLogDBBackup { get; set; }
        public bool forceFileBackup { get; set; }
        public string lastBKDate { get; set; }
        public int operateLogFileDay { get; set; }
        public int opreateLogBKLength { get; set; }
        public bool parseResult { get; set; }
        public double count { get; set; }
    }

    public partial class BackupResult
    {
        public bool Backuped { get; set; }
        public string Message { get; set; }
    }
}

namespace Kingdee.BOS.Core
{
    public static partial class FormConst
    {
        /// <summary>The administrator's user id (setting AdministratorID, default 1).</summary>
        public static long AdministratorID { get { return Kingdee.BOS.Stubs.Settings.Get("AdministratorID", 1L); } }
        /// <summary>The user-parameter form that holds the operation-log backup rule.</summary>
        public const string OperateLogBKRule = "BOS_OperateLogBKRule";
    }
}

namespace Kingdee.BOS.Contracts
{
    using Kingdee.BOS.Core.Log;

    /// <summary>The operation-log service; the registry resolves it to the log-service assembly's Log.</summary>
    public partial interface ILogService
    {
        void WriteLog(Context ctx, LogObject logObject);
        void BatchWriteLog(Context ctx, List<LogObject> logObjects);
        void BatchWriteLogNoCathException(Context ctx, List<LogObject> logObjects);
        bool HasOperateLog(Context ctx, string operateName);
        BackupResult BackupLog(Context ctx);
        OperateLogRule GetOperateLogRule(Context ctx);
        void ClearSubLogData(Context ctx, string tableName = "t_bas_operateLog");
        int GetLogCount(Context ctx, bool isLogDB, string strWhere = "", string strOrderBy = "");
        List<Kingdee.BOS.Orm.DataEntity.DynamicObject> GetLoginfo(Context ctx, bool isLogDB, string strWhere = "", string strOrderBy = "");
    }

    public static partial class ServiceFactory
    {
        public static ILogService GetLogService(Context ctx) { return Kingdee.BOS.Stubs.Registry.Resolve<ILogService>(); }
    }
}
