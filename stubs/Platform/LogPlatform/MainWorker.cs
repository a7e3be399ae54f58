// Stand-in for the platform's background worker (Kingdee.BOS.KDThread.MainWorker): runs the task inline, then hands
// its outcome to the callback.
using System;

namespace Kingdee.BOS.KDThread
{
    public partial class AsynResult
    {
        public Exception Exception { get; set; }
    }

    public static partial class MainWorker
    {
        public static void QuequeTask(Context ctx, Action action, Action<AsynResult> callback)
        {
            var result = new AsynResult();
            try { action(); }
            catch (Exception ex) { result.Exception = ex; }
            if (callback != null) callback(result);
        }
    }
}
