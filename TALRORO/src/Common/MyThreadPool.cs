using System;
using System.Threading;

namespace TALRORO.Common
{
    /// <summary>
    /// Runs work items on the thread pool, logging what they throw instead of ending the process.
    /// </summary>
    public static class MyThreadPool
    {
        public static bool QueueUserWorkItem(Action work)
        {
            return ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    work();
                }
                catch (Exception ex)
                {
                    TALRORO.Common.Util.LogUtil.LogError(ex);
                }
            });
        }
    }
}
