/*
 * Base for local statistics tasks: Run calls the overridable StartStatistics, which does nothing
 * unless a subclass overrides it, and logs any exception it throws instead of passing it on.
 */
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using System;

namespace Kingdee.BOS.App.LogService.LocalData
{
    internal abstract class AbstractLocalDataStatisticsTask: ILocalDataStatisticsTask
    {
        public virtual void Run(Context ctx, Schedule schedule)
        {
            try
            {
                StartStatistics(ctx, schedule);
            }
            catch (Exception ex)
            {
                BOS.Log.LoggerWithContext.Error(ctx, "AbstractDataFromLog", "ExtractDataFromLog", ex);
            }
        }

        public virtual void StartStatistics(Context ctx, Schedule schedule)
        { 

        }

    }
}
