/*
 * Console entry point. It hides its own window when /q or /silent is passed, removes those
 * switches and hands the remaining arguments to Application.Run. Switches match in any case and at
 * any position, so "install /Q menu" runs as "install menu".
 */
using System;
using System.Runtime.InteropServices;
using ShellServerRegistrationManager;

namespace TorveRia
{
    class Program
    {
        [DllImport("kernel32.dll")]
        static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        static void Main(string[] args)
        {
            bool isSilent = Array.Exists(args,
                arg => arg.Equals("/q", StringComparison.OrdinalIgnoreCase) ||
                       arg.Equals("/silent", StringComparison.OrdinalIgnoreCase));

            if (isSilent)
            {
                var console = GetConsoleWindow();
                if (console != IntPtr.Zero)
                    ShowWindow(console, 0);
            }
            else
            {
                Console.WriteLine("TorveRia - Shell Extension Registration Manager");
            }

            try
            {
                string[] applicationArgs = Array.FindAll(args,
                    arg => !arg.Equals("/q", StringComparison.OrdinalIgnoreCase) &&
                           !arg.Equals("/silent", StringComparison.OrdinalIgnoreCase));

                Application app = new Application();
                app.Run(applicationArgs);
            }
            catch (Exception ex)
            {
                // Failures here are printed only when the console is visible; silent runs end
                // without output.
                if (!isSilent)
                    Console.WriteLine("Error: " + ex.Message);
            }
        }
    }
}
