/*
 * Declares a one-method contract for a scheduled task: Run takes a context and a Schedule, and
 * returns nothing.
 */
using Kingdee.BOS.Core;
using Kingdee.BOS.Log;
using Kingdee.BOS.ServiceFacade.KDServiceClient.FunctionService.K3CloudCore;

namespace Kingdee.BOS.App.LogService.LocalData
{
    public interface ILocalDataStatisticsTask
    {
        void Run(Context ctx, Schedule schedule);
    }
}
