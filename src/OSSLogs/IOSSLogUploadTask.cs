/*
 * Declares a one-method contract that a scheduled task implements. Run receives the request
 * context and a Schedule and returns nothing. Nothing here fixes what the task does.
 */
using System.Timers;

using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Log;
using Kingdee.BOS.Util;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.ServiceHelper.CloudOSS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.CloudOSS;

namespace Kingdee.BOS.App.LogService.OSSLogs
{
    public interface IOSSLogUploadTask
    {
        void Run(Context ctx, Schedule schedule);
    }
}
