// Stand-in for the platform's user-online entities (UserOnlineDetail, UserUsedModule).
using System;

namespace Kingdee.BOS.BusinessEntity.UserOnline
{
    public partial class UserOnlineDetail
    {
        public long FID { get; set; }
        public long FUserId { get; set; }
        public string FUserAccount { get; set; }
        public string FUserName { get; set; }
        public char FIsForbidden { get; set; }
        public DateTime FDate { get; set; }
        public DateTime FLoginTime { get; set; }
        public DateTime? FLogoutTime { get; set; }
        public DateTime? FLoginTimeLast { get; set; }
        public DateTime? FConLoginTime { get; set; }
        public DateTime? FConLogoutTime { get; set; }
        public double FOnlineDuration { get; set; }
        public double FOfflineDuration { get; set; }
        public double FContinueOnlineDuration { get; set; }
        public string FAppGroups { get; set; }
    }

    public partial class UserUsedModule
    {
        public long FId { get; set; }
        public long FUserId { get; set; }
        public DateTime FDate { get; set; }
        public string FSubSys { get; set; }

        /// <summary>One stored row per user and day (T_BAS_USERUSEDMODULES).</summary>
        public string FGroupKey { get { return FUserId + "_" + FDate.ToString("yyyyMMdd"); } }
    }
}
