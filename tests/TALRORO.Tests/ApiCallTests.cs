/*
 * Tests the library's API request classes end to end against a local HttpListener. The constructor
 * finds a free loopback port, starts the listener and a serving thread, and points the shared
 * WellaNoSystem singleton's UrlBase and SessionID at it, so library calls reach this listener.
 * Serve records each request's method and query, then replies with whatever the current answer
 * function builds. Run attaches a callback, sends the request and collects every result the
 * callback gets. xUnit creates a new instance for each test, so each test gets its own listener,
 * request list and answer, but each resets the same singleton.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using TALRORO.APILibrary.API;
using TALRORO.Common;
using TALRORO.WindowsPhoneDataEntities.MOD;
using Xunit;

namespace TALRORO.Tests
{
    /// <summary>
    /// Runs the library's API calls against a small HTTP listener on 127.0.0.1 that answers
    /// in the server's &lt;p&gt;KEY=VALUE&lt;/p&gt; format. One class: the calls share WellaNoSystem.
    /// </summary>
    public class ApiCallTests : IDisposable
    {
        private class Seen
        {
            public string Method, Query;
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly List<Seen> requests = new List<Seen>();
        /// <summary>
        /// Read by the serving thread for every request. Tests replace it before sending to script
        /// the server's reply.
        /// </summary>
        private Func<Seen, string> answer = s => Page("RETURN_STATUS=0");

        public ApiCallTests()
        {
            // Binding to port 0 lets the OS pick a free port. The probe is stopped so the
            // HttpListener can take that port number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string baseUrl = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(baseUrl + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            WellaNoSystem.Instance.UrlBase = baseUrl;
            WellaNoSystem.Instance.SessionID = "SES1";
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContext throws once Dispose closes the listener, which ends this thread.
                try { ctx = listener.GetContext(); } catch { return; }
                var seen = new Seen { Method = ctx.Request.HttpMethod, Query = ctx.Request.Url.Query };
                // Locked because the serving thread appends while the test thread later reads the
                // list.
                lock (requests) requests.Add(seen);
                byte[] bytes = Encoding.UTF8.GetBytes(answer(seen));
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        /// <summary>
        /// Page("RETURN_STATUS=0") gives
        /// "&lt;HTML&gt;\r\n&lt;body&gt;\r\n&lt;p&gt;RETURN_STATUS=0&lt;/p&gt;\r\n&lt;/body&gt;&lt;/HTML&gt;",
        /// with one &lt;p&gt; line per argument.
        /// </summary>
        private static string Page(params string[] lines)
        {
            var sb = new StringBuilder("<HTML>\r\n<body>\r\n");
            foreach (string l in lines) sb.Append("<p>").Append(l).Append("</p>\r\n");
            return sb.Append("</body></HTML>").ToString();
        }

        /// <summary>Sends the call and returns the results its callback got (waiting a little for a second one).</summary>
        private static List<FuncResult<T>> Run<T>(APIBase<T> api)
        {
            var results = new List<FuncResult<T>>();
            var done = new ManualResetEventSlim();
            api.ActionCallback = r => { lock (results) results.Add(r); done.Set(); };
            api.SendRequestToServer();
            Assert.True(done.Wait(10000), "no callback");
            // The extra 200 ms lets a second, unwanted callback arrive, so Assert.Single in a test
            // would catch it.
            Thread.Sleep(200);
            return results;
        }

        [Fact]
        public void RepeatedKeysBecomeNumberedRecords()
        {
            // The three OBJPATH/LOCKSTATUS pairs repeat the same keys. The first path contains
            // '=', so the expected "\a=b.txt" shows that only the first '=' of a line splits key
            // from value.
            answer = s => Page("RETURN_STATUS=0", "RETURN_STATUSDESCR=", "RETURN_DATE=x",
                "RETURN_OBJPATH=\\a=b.txt", "RETURN_LOCKSTATUS=1",
                "RETURN_OBJPATH=\\c.txt", "RETURN_LOCKSTATUS=0",
                "RETURN_OBJPATH=\\d\\e.txt", "RETURN_LOCKSTATUS=2");

            var r = Assert.Single(Run(new APIQueryLocksByClientApp("\\a=b.txt|\\c.txt|\\d\\e.txt|")));

            Assert.True(r.Result);
            Assert.Equal(new[] { "\\a=b.txt", "\\c.txt", "\\d\\e.txt" }, r.ObjValue.ConvertAll(l => l.ObjPath));
            Assert.Equal(new[] { 1, 0, 2 }, r.ObjValue.ConvertAll(l => l.LockStatus));
            Seen req = Assert.Single(requests);
            Assert.Equal("GET", req.Method);
            // The path list is URL-escaped: backslash becomes %5C, '=' becomes %3D and '|' becomes
            // %7C.
            Assert.Equal("?sesID=SES1&ObjPaths=%5Ca%3Db.txt%7C%5Cc.txt%7C%5Cd%5Ce.txt%7C", req.Query);
        }

        [Fact]
        public void PageUrlsCarryTheSessionAndEscapedValues()
        {
            string baseUrl = WellaNoSystem.Instance.UrlBase;
            string camera = new API_ViewCamera().GetCameraUrl("cam 1&2");

            // The camera name is escaped once inside the player URL ("cam 1&2" becomes
            // "cam%201%262"). That whole URL is escaped again as the gotoURL value of the
            // autologon page.
            Assert.Equal(baseUrl + "/api/secure/autologon.aspx?sesID=SES1&gotoURL="
                + Uri.EscapeDataString(baseUrl + "/api/camera/visitonlineplayer.aspx?sesID=SES1&cameraname=cam%201%262"), camera);
        }
    }
}
