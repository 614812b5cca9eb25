// Stand-in for the desktop app (not the real program): it only listens on the named pipe that
// SEShared.ShellCommandSender writes to and prints every command the shell extensions send,
// one line each: the pipe name, the command number, its const_value.ShellCommand name, the data.
// Usage: mono DesktopApp.exe [pipeName ...]   (default: ShellExtensionMenu); Ctrl+C stops it.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using const_value;

namespace DesktopApp
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            string[] pipeNames = args.Length > 0 ? args : new[] { "ShellExtensionMenu" };
            foreach (string pipeName in pipeNames)
            {
                new Thread(() => Listen(pipeName)) { IsBackground = true }.Start();
                Console.WriteLine("DesktopApp stand-in listening on pipe " + pipeName);
            }
            Thread.Sleep(Timeout.Infinite);
        }

        private static void Listen(string pipeName)
        {
            while (true)
            {
                try
                {
                    using (NamedPipeServerStream pipe = new NamedPipeServerStream(pipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances))
                    {
                        pipe.WaitForConnection();
                        StreamReader reader = new StreamReader(pipe, new UTF8Encoding(false));
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            Print(pipeName, line);
                        }
                    }
                }
                catch (IOException ex)
                {
                    Console.Error.WriteLine(pipeName + ": " + ex.Message);
                }
            }
        }

        private static void Print(string pipeName, string line)
        {
            int separator = line.IndexOf('|');
            string cmdType = separator < 0 ? line : line.Substring(0, separator);
            string cmdData = separator < 0 ? "" : line.Substring(separator + 1);
            int number;
            string commandName = int.TryParse(cmdType, out number) && Enum.IsDefined(typeof(ShellCommand), number)
                ? ((ShellCommand)number).ToString() : "?";
            Console.WriteLine("{0} {1} {2} {3}", pipeName, cmdType, commandName, cmdData);
            Console.Out.Flush();
        }
    }
}
