using System;
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace SEShared
{
    /// <summary>
    /// Hands a shell command to the desktop app: connects to the app's named pipe (the name is
    /// the cmd argument, "ShellExtensionMenu" for the context menu) and writes one UTF-8 line
    /// "cmdType|cmdData". Returns false when the app is not listening.
    /// </summary>
    public static class ShellCommandSender
    {
        private const int ConnectTimeoutMilliseconds = 1000;

        public static bool SendCommand(string cmdType, string cmdData, string cmd)
        {
            try
            {
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", cmd, PipeDirection.Out))
                {
                    pipe.Connect(ConnectTimeoutMilliseconds);
                    byte[] message = new UTF8Encoding(false).GetBytes(cmdType + "|" + cmdData + "\n");
                    pipe.Write(message, 0, message.Length);
                    pipe.Flush();
                }
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is TimeoutException || ex is UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
