/*
 * Thin static wrapper that passes command type, data and sender name straight to
 * ShellCommandSender.
 */
using System.IO.Pipes;
using SEShared;
namespace TALRORO
{
    public class SendCommandBase
    {
        public static void SendCommand(string cmdType, string cmdData, string cmd = "ShellExtensionMenu")
        {
            ShellCommandSender.SendCommand(cmdType, cmdData, cmd);
            return;
        }
    }
}
