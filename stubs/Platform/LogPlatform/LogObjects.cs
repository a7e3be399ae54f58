// Stand-in for the platform's log objects (Kingdee.BOS.LogPlatform) that the application server hands to the
// plug-in, WebAPI, schedule and layout log services. Enum member names are stored in FTYPE and matched by the cleanup.
using System;

namespace Kingdee.BOS.LogPlatform
{
    public enum WebApiLogType { Log, Success, Warm, Info, Error }

    public enum ScheduleLogType { TaskRun, TaskEnd, Error, Monitor }

    public partial class PlugInLogObject
    {
        public string CreatorName { get; set; }
        public DateTime CreateTime { get; set; }
        public string ObjectTypeId { get; set; }
        public string ClassName { get; set; }
        public string MethodName { get; set; }
        public string Parameter { get; set; }
        public string Content { get; set; }
    }

    public partial class WebApiLogObject
    {
        public long CreatorId { get; set; }
        public string CreatorName { get; set; }
        public DateTime BeginTime { get; set; }
        public DateTime EndTime { get; set; }
        public string SubSystemId { get; set; }
        public string SubSystemName { get; set; }
        public string ObjectTypeId { get; set; }
        public string ObjectTypeName { get; set; }
        public string OperationName { get; set; }
        public bool RunResult { get; set; }
        public string TrackCode { get; set; }
        public WebApiLogType Type { get; set; }
        public string Message { get; set; }

        /// <summary>The log's content (FCONTENT): its message.</summary>
        public override string ToString() { return Message; }
    }

    public partial class ScheduleLogObject
    {
        public long CreatorId { get; set; }
        public string CreatorName { get; set; }
        public DateTime BeginTime { get; set; }
        public DateTime EndTime { get; set; }
        public string TaskId { get; set; }
        public string TaskName { get; set; }
        public bool RunResult { get; set; }
        public string TrackCode { get; set; }
        public ScheduleLogType Type { get; set; }
        public string Message { get; set; }

        /// <summary>The log's content (FCONTENT): its message.</summary>
        public override string ToString() { return Message; }
    }

    public partial class LayoutLogObject
    {
        public long ModifierId { get; set; }
        public DateTime ModificationTime { get; set; }
        public string ObjectTypeId { get; set; }
        public string OperationObjectKey { get; set; }
        public string OperationType { get; set; }
        public string ClientType { get; set; }
        public bool IsRead { get; set; }
        public string LayoutInfo { get; set; }
        public string LayoutId { get; set; }
    }
}
