/*
 * Stand-in for the cloud server; not the real service.
 * Console start: CloudServer --port N [--data DIR]. Without --data the store lives in memory and is
 * lost when the program ends. It runs until Ctrl+C (SIGINT) or SIGTERM.
 */
using System;
using System.Threading;

namespace CloudStub
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 0;
            string data = null;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--port")
                {
                    port = int.Parse(args[++i]);
                }
                else if (args[i] == "--data")
                {
                    data = args[++i];
                }
            }
            if (port <= 0)
            {
                Console.Error.WriteLine("usage: CloudServer --port N [--data DIR]");
                return 2;
            }
            var server = new CloudServer(data) { Log = Console.Out };
            server.Start(port);
            Console.WriteLine($"Cloud server stand-in listening on http://127.0.0.1:{server.Port}/ ({(data == null ? "in memory" : "data in " + data)})");
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
            stop.Wait();
            server.Stop();
            return 0;
        }
    }
}
