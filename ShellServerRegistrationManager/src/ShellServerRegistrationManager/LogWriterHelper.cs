/*
 * Exposes one static LogWriter instance that all code logs through.
 */
namespace ShellServerRegistrationManager
{
    public sealed class LogWriterHelper
    {
        LogWriterHelper()
        {
        }
        public static readonly LogWriter logWriter = new LogWriter();
    }
}
