/*
 * Schedule entry point: each run builds a new task list and runs it with the given context and
 * schedule.
 */
using Kingdee.BOS.App.LogService.LocalData;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;

namespace Kingdee.BOS.App.LogService
{
    public class LocalDataStatisticsJob : IScheduleService
    {
        public void Run(Context ctx, Schedule schedule)
        {
            LocalDataStatisticsTasks localTasks = new LocalDataStatisticsTasks();
            localTasks.Run(ctx, schedule);
        }
    }
}
