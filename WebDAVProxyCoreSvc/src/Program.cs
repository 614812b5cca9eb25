/*
 * The drive service's start. On Windows it runs as the Windows service WellaNoCloudDriveSvc when the
 * service control manager starts it (no interactive session) or with --service; elsewhere, and from a
 * console, as a console program. Settings come from a settings file
 * (key=value lines; WebDAVProxyCoreSvc.settings beside the program, or --settings FILE) and then from
 * the arguments, which win:
 *   --port N        the local HTTP port (default 40960)
 *   --urlbase URL   the cloud server's address (WellaNoSystem.Instance.UrlBase)
 *   --cache DIR     the local cache folder
 * It starts the HTTP server (ServiceMgr), gives EXECUTE its drive mapper (the Dokan drives where the
 * Dokan library loads, else the WebDAV-redirector mapper, where the desktop app maps the drive), reads
 * the console commands of DokanManager (mount X:, unmount X:, list, exit) and stops cleanly on
 * Ctrl+C or SIGTERM.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Threading;
using DokanFS;
using DriveProxyCore.Command.MapDrive;
using TALRORO.Common;
using TALRORO.Common.Util;
using WebDAVProxyCore;
using WebDAVProxyCore.Command;
using WebDAVProxyCoreSvc.Command.MapDrive;

namespace WebDAVProxyCoreSvc
{
    public static class Program
    {
        public const string SettingsFileName = "WebDAVProxyCoreSvc.settings";
        public const string WindowsServiceName = "WellaNoCloudDriveSvc";

        // the drives of the console's "mount" commands, when no drive mapper runs them
        private static DokanManager consoleManager;

        public static int Main(string[] args)
        {
            bool asService = Array.IndexOf(args, "--service") >= 0;
            args = Array.FindAll(args, a => a != "--service");
            Dictionary<string, string> settings;
            try
            {
                settings = ReadSettings(args);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine("Usage: WebDAVProxyCoreSvc [--service] [--settings FILE] [--port N] [--urlbase URL] [--cache DIR]");
                return 2;
            }

            int port = 0;
            if (settings.TryGetValue("port", out string portText) && !int.TryParse(portText, out port))
            {
                Console.Error.WriteLine("Bad port: " + portText);
                return 2;
            }
            if (settings.TryGetValue("urlbase", out string urlBase))
            {
                WellaNoSystem.Instance.UrlBase = urlBase;
            }
            if (settings.TryGetValue("cache", out string cacheRoot))
            {
                WebDAVCacheDir.SetCacheRootPath(cacheRoot);
            }
            if (OperatingSystem.IsWindows() && (asService || !Environment.UserInteractive))
            {
                ServiceBase.Run(new DriveService(port));
                return 0;
            }

            var stopped = new ManualResetEventSlim(false);
            Console.CancelKeyPress += (s, e) =>
            {
                e.Cancel = true;
                stopped.Set();
            };
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, ctx =>
            {
                ctx.Cancel = true;
                stopped.Set();
            }))
            {
                var serviceMgr = Start(port, out IDriveMapper driveMapper);
                Console.WriteLine($"WebDAVProxyCoreSvc listening on 127.0.0.1:{WebDAVProxyCore.Server.HttpServer.Port}, cloud server {WellaNoSystem.Instance.UrlBase}, drive mapper {driveMapper.GetType().Name}");

                var console = new Thread(() => ReadConsoleCommands(driveMapper as WindowsDriveMapper, stopped)) { IsBackground = true, Name = "ConsoleCommands" };
                console.Start();

                stopped.Wait();
                Console.WriteLine("Stopping...");
                Stop(serviceMgr, driveMapper);
            }
            return 0;
        }

        /// <summary>
        /// Gives EXECUTE its drive mapper and starts the HTTP server.
        /// </summary>
        private static ServiceMgr Start(int port, out IDriveMapper driveMapper)
        {
            driveMapper = CreateDriveMapper();
            EXECUTE.DriveMapper = driveMapper;
            var serviceMgr = new ServiceMgr();
            serviceMgr.StartService(port);
            return serviceMgr;
        }

        /// <summary>
        /// Unmounts the drives and stops the HTTP server.
        /// </summary>
        private static void Stop(ServiceMgr serviceMgr, IDriveMapper driveMapper)
        {
            (driveMapper as WindowsDriveMapper)?.DokanManager?.UnmountAllDrives();
            if (consoleManager != null && consoleManager != (driveMapper as WindowsDriveMapper)?.DokanManager)
            {
                consoleManager.UnmountAllDrives();
            }
            serviceMgr.StopServie();
        }

        /// <summary>
        /// The Windows service: starts and stops as the service control manager says.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private sealed class DriveService : ServiceBase
        {
            private readonly int port;
            private ServiceMgr serviceMgr;
            private IDriveMapper driveMapper;

            public DriveService(int port)
            {
                ServiceName = WindowsServiceName;
                this.port = port;
            }

            protected override void OnStart(string[] args)
            {
                serviceMgr = Start(port, out driveMapper);
            }

            protected override void OnStop()
            {
                Program.Stop(serviceMgr, driveMapper);
            }
        }

        /// <summary>
        /// The Dokan drive mapper where the Dokan library (dokan2) loads; else the WebDAV-redirector one.
        /// </summary>
        public static IDriveMapper CreateDriveMapper()
        {
            if (NativeLibrary.TryLoad("dokan2.dll", typeof(DokanNet.Dokan).Assembly, null, out IntPtr handle))
            {
                NativeLibrary.Free(handle);
                return new WindowsDriveMapper();
            }
            return new MapDrive();
        }

        /// <summary>
        /// DokanManager's console verbs, one a line; "exit" stops the service.
        /// </summary>
        private static void ReadConsoleCommands(WindowsDriveMapper driveMapper, ManualResetEventSlim stopped)
        {
            string line;
            while (!stopped.IsSet && (line = Console.ReadLine()) != null)
            {
                string[] parts = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                {
                    continue;
                }
                string command = parts[0].ToLowerInvariant();
                if (command == "exit")
                {
                    // the service stops as on Ctrl+C, unmounting the drives
                    stopped.Set();
                    return;
                }
                if (driveMapper == null)
                {
                    Console.WriteLine("No Dokan drives here: the desktop app maps the drive.");
                    continue;
                }
                if (consoleManager == null)
                {
                    consoleManager = driveMapper.DokanManager ?? new DokanManager(WellaNoSystem.Instance.Customer != null ? WellaNoSystem.Instance.Customer.CustomerID : 0, true);
                }
                if (command == "mount" && parts.Length > 1)
                {
                    // the drive serves the user logged on now, not the one logged on when the manager was made
                    consoleManager.MountDrive(new DokanManager.DriveInfo { driveLetter = parts[1], driveName = "", cloudPath = "", customerID = WellaNoSystem.Instance.Customer?.CustomerID.ToString() });
                    continue;
                }
                consoleManager.HandleCommand(command, parts);
            }
        }

        /// <summary>
        /// The settings file's key=value lines, then the --key value arguments over them.
        /// </summary>
        public static Dictionary<string, string> ReadSettings(string[] args)
        {
            var fromArgs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < args.Length; i++)
            {
                if (!args[i].StartsWith("--") || i + 1 >= args.Length)
                {
                    throw new ArgumentException("Bad argument: " + args[i]);
                }
                fromArgs[args[i].Substring(2)] = args[++i];
            }

            var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string file = fromArgs.TryGetValue("settings", out string named) ? named : Path.Combine(AppContext.BaseDirectory, SettingsFileName);
            if (File.Exists(file))
            {
                foreach (string raw in File.ReadAllLines(file))
                {
                    string line = raw.Trim();
                    int eq = line.IndexOf('=');
                    if (line.Length == 0 || line.StartsWith("#") || eq <= 0)
                    {
                        continue;
                    }
                    settings[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            else if (named != null)
            {
                throw new FileNotFoundException("Settings file not found: " + named);
            }
            foreach (var pair in fromArgs)
            {
                settings[pair.Key] = pair.Value;
            }
            return settings;
        }
    }
}
