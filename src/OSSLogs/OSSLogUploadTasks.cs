/*
 * Runs a fixed sequence of statistic upload tasks (table row counts, user login/logout, then ERP
 * user info), one after another with the same context and schedule.
 */
using System.Collections.Generic;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Log;

namespace Kingdee.BOS.App.LogService.OSSLogs
{
    /// <summary>
    /// 统计任务类定时任务集合
    /// </summary>
    internal class OSSLogUploadTasks
    {
        List<IOSSLogUploadTask> _tasks;
        public OSSLogUploadTasks()
        {
            _tasks = new List<IOSSLogUploadTask>();

            _tasks.Add(new TableRowCountsTask());
            _tasks.Add(new UserLoginLogoutTask());
            _tasks.Add(new ErpUserInfoTask());
        }

        public void Run(Context ctx, BOS.Core.Schedule schedule)
        {
            foreach (var t in _tasks)
            {
                // Only KDException is caught and logged, so the next task still runs. Any other
                // exception type leaves Run and skips the remaining tasks.
                try
                {
                    t.Run(ctx, schedule);
                }
                catch (KDException ex)
                {
                    LoggerWithContext.Error(ctx, this.GetType().Name, nameof(Run), ex);
                }
            }
        }
    }
}
