namespace WebDAVProxyCore.Util
{
    /// <summary>
    /// The service's log sink: writes into the client library's log file (TALRORO.Common.Util.LogUtil).
    /// </summary>
    public class TalroroLog : ILog
    {
        public void LogError(string msg)
        {
            TALRORO.Common.Util.LogUtil.LogError(msg);
        }

        public void LogInfo(string msg)
        {
            TALRORO.Common.Util.LogUtil.LogInfo(msg);
        }

        public void LogPerf(string msg)
        {
            TALRORO.Common.Util.LogUtil.LogPerf(msg);
        }
    }
}
