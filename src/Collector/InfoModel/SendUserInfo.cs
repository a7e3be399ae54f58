using System;

namespace Kingdee.BOS.App.LogService.Collector.InfoModel
{
    /// <summary>
    /// One user of a database that sends usage data from the client, and when it last did
    /// (CollectionManager.CanSendICInfoInCurUser).
    /// </summary>
    public class SendUserInfo
    {
        public long UserId { get; set; }
        public DateTime sendTime { get; set; }
    }
}
