/*
 * Runs a fixed list of local statistics tasks one after another, all with the same context and
 * schedule.
 */
using Kingdee.BOS.Core;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.Log;
using System.Collections.Generic;

namespace Kingdee.BOS.App.LogService.LocalData
{
    internal class LocalDataStatisticsTasks
    {
        private List<ILocalDataStatisticsTask> _tasks;
        public LocalDataStatisticsTasks()
        {
            _tasks = new List<ILocalDataStatisticsTask>();

            // Each construction creates fresh task instances, so no task state carries over
            // between scheduled runs.
            _tasks.Add(new UserLoginStatisticsTask());

            _tasks.Add(new OperativeTrackFromLogTask());

            _tasks.Add(new UserProcessStatisticsTask());
        
            _tasks.Add(new UserOnlineStatisticsTask());
             
        }
        public void Run(Context ctx, Schedule schedule) 
        {
            // Tasks run in the order they were added. Only KDException is caught here, so any
            // other exception escaping a task's Run ends the loop and reaches the caller.
            foreach (ILocalDataStatisticsTask task in _tasks)
            {
                try
                {
                    task.Run(ctx, schedule);
                }
                catch (KDException ex)
                {
                    LoggerWithContext.Error(ctx, "LocalDataStatisticsTasks", "Run", ex);
                }
            }
        }
    }
}
