// Stand-in for the platform's usage-data collector contract (Kingdee.BOS.Log): IInfoCollector, InfoCollectorEnum,
// UserBehavior, CollectorConfig, CounterInfo.
using System;
using System.Collections.Generic;
using Kingdee.BOS.JSON;

namespace Kingdee.BOS.Log
{
    public interface IInfoCollector
    {
        InfoCollectorEnum InfoCollector { get; }
        bool IsCollectByManager { get; }
        void CollectDirectly(Context ctx, List<UserBehavior> behaviors);
        object AdjustContent(object content);
        List<UserBehavior> CollectInBackground(Context ctx, List<CollectorConfig> configs);
    }

    /// <summary>
    /// The numbers are the "type" of the collector config. 0, 1, 2, 3, 181 are fixed by the code; 8 (the
    /// count/countInOnePackage entry) and 11 ({isopen, consum}) by the config entries that only those collectors
    /// read. A collector's emitted type shares its key's value, so that the direct path finds it again. The other
    /// keys take free numbers outside the config's (4-7, 9, 14-19).
    /// </summary>
    public enum InfoCollectorEnum
    {
        None = 0,
        BaseData = 1, BasedataAmount = 1,
        LicInfo = 2,
        IDEBehavior = 3,
        TimeCost = 4, DBLOG = 4, ICINFOFILESTATUS = 4,
        UserList = 5,
        SpecialBillCount = 6,
        ClientType = 7, ClientTypeStastic = 7,
        UserOperation = 8, InfoUserOperation = 8, PromotionButtonCounter = 8,
        FINUserList = 9, 财务授权用户 = 9,
        SqlConSum = 11,
        SMSInfo = 14,
        UIPattern = 15,
        Logged = 16, CU_LoggedUserInfoEvent = 16,
        OnlineAction = 17, CU_OnlineActionEvent = 17,
        UserAgreementAndPrivacyPolicy = 18, UserPrivacyStatics = 18,
        SYSInfoCollectorEvent = 19,
        SafeConfirm = 181
    }

    public partial class UserBehavior
    {
        public InfoCollectorEnum InfoCollector { get; set; }
        public object Content { get; set; }
    }

    public partial class CollectorConfig
    {
        public JSONArray Config { get; set; }
        public InfoCollectorEnum InfoCollector { get; set; }
        public string Lic { get; set; }
        public DateTime ModifyTime { get; set; }
    }

    public partial class CounterInfo
    {
        public bool IsOnlyRecordTimeConst { get; set; }
        public string FunctionKey { get; set; }
        public string PreFunctionKey { get; set; }
        public DateTime ExecuteTime { get; set; }
        public long ProcessTime { get; set; }
    }
}
