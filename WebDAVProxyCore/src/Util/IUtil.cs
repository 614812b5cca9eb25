/*
 * Holds small shared types: enums for transfer direction, delete outcome and cache state, plus
 * interfaces for logging and for looking up a string value by key.
 */
namespace WebDAVProxyCore.Util
{
    public enum Action
    {
        Upload,

        Download,
    }

    public enum EnumDeleteFileResult
    {
        Successful,

        InvalidArgument,

        Failed,
    }

    public enum CacheStatus
    {
        NotExist,

        Expired,

        Cached,
    }

    public interface ILog
    {
        void LogError(string msg);

        void LogInfo(string msg);

        void LogPerf(string msg);
    }

    public interface IDictUtil
    {
        string GetValue(string key);
    }
    
}
