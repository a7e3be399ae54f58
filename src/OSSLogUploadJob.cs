/*
 * Scheduled-job entry point that builds a new OSSLogUploadTasks on each run and passes it the
 * context and schedule, so the upload tasks run in turn.
 */
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.App.LogService.OSSLogs;
using Kingdee.BOS.ServiceHelper;

namespace Kingdee.BOS.App.LogService
{
    public class OSSLogUploadJob : IScheduleService
    {
        public void Run(Context ctx, Schedule schedule)
        {
            var tasks = new OSSLogUploadTasks();
            tasks.Run(ctx, schedule);
        }
    }
}
