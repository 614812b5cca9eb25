using System;
using System.Collections.Generic;
using System.IO;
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
        private class Reply
        {
            public int Status = 200;
            public string Body = "";
            public byte[] Bytes;
            public Dictionary<string, string> Headers = new Dictionary<string, string>();
        }

        private class Seen
        {
            public string Method, Path, Query, ContentType;
            public byte[] Body;
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly List<Seen> requests = new List<Seen>();
        private Func<Seen, Reply> answer = s => new Reply { Body = Page("RETURN_STATUS=0") };

        public ApiCallTests()
        {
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
                try { ctx = listener.GetContext(); } catch { return; }
                var ms = new MemoryStream();
                ctx.Request.InputStream.CopyTo(ms);
                var seen = new Seen
                {
                    Method = ctx.Request.HttpMethod, Path = ctx.Request.Url.AbsolutePath, Query = ctx.Request.Url.Query,
                    ContentType = ctx.Request.ContentType, Body = ms.ToArray()
                };
                lock (requests) requests.Add(seen);
                Reply r = answer(seen);
                ctx.Response.StatusCode = r.Status;
                foreach (var h in r.Headers) ctx.Response.Headers[h.Key] = h.Value;
                byte[] bytes = r.Bytes ?? Encoding.UTF8.GetBytes(r.Body);
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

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
            Thread.Sleep(200);
            return results;
        }

        [Fact]
        public void LogonPostsTheCredentialsAndKeepsTheSession()
        {
            answer = s => new Reply { Body = Page("RETURN_STATUS=0", "RETURN_STATUSDESCR=OK", "RETURN_DATE=12/18/2026 10:00:00",
                "RETURN_SESSIONID=NEWSES", "RETURN_PARENTID=0", "RETURN_CUSTOMERID=42", "RETURN_USERTYPE=P") };

            var results = Run(new APILogon("ann&bob", "p=w d", false, "DEV1"));

            var r = Assert.Single(results);
            Assert.True(r.Result);
            Assert.True(r.ObjValue);
            Assert.Equal("NEWSES", WellaNoSystem.Instance.SessionID);
            Assert.Equal(42, WellaNoSystem.Instance.Customer.CustomerID);
            Seen req = Assert.Single(requests);
            Assert.Equal("POST", req.Method);
            Assert.Equal("/API/Secure/APILogon.aspx", req.Path);
            Assert.Contains("user=ann%26bob", req.Query);
            Assert.StartsWith("application/x-www-form-urlencoded", req.ContentType);
            Assert.Equal("username=ann%26bob&password=p%3Dw%20d&DeviceID=DEV1", Encoding.UTF8.GetString(req.Body));
        }

        [Fact]
        public void RepeatedKeysBecomeNumberedRecords()
        {
            answer = s => new Reply { Body = Page("RETURN_STATUS=0", "RETURN_STATUSDESCR=", "RETURN_DATE=x",
                "RETURN_OBJPATH=\\a=b.txt", "RETURN_LOCKSTATUS=1",
                "RETURN_OBJPATH=\\c.txt", "RETURN_LOCKSTATUS=0",
                "RETURN_OBJPATH=\\d\\e.txt", "RETURN_LOCKSTATUS=2") };

            var r = Assert.Single(Run(new APIQueryLocksByClientApp("\\a=b.txt|\\c.txt|\\d\\e.txt|")));

            Assert.True(r.Result);
            Assert.Equal(new[] { "\\a=b.txt", "\\c.txt", "\\d\\e.txt" }, r.ObjValue.ConvertAll(l => l.ObjPath));
            Assert.Equal(new[] { 1, 0, 2 }, r.ObjValue.ConvertAll(l => l.LockStatus));
            Seen req = Assert.Single(requests);
            Assert.Equal("GET", req.Method);
            Assert.Equal("?sesID=SES1&ObjPaths=%5Ca%3Db.txt%7C%5Cc.txt%7C%5Cd%5Ce.txt%7C", req.Query);
        }

        [Fact]
        public void ServerStatusAndTransportFailuresReachTheCallerOnce()
        {
            answer = s => new Reply { Body = Page("RETURN_STATUS=2", "RETURN_STATUSDESCR=missing", "RETURN_DATE=x") };
            var notFound = Assert.Single(Run(new APIGetFileDetail("\\nope.txt")));
            Assert.False(notFound.Result);
            Assert.Equal(2, notFound.status);
            Assert.Equal("The file was not found.", notFound.Description);

            answer = s => new Reply { Status = 500, Body = "boom" };
            var failed = Assert.Single(Run(new APIGetFileDetail("\\x.txt")));
            Assert.False(failed.Result);
            Assert.StartsWith("The server could not be reached.", failed.Description);

            // an answer without the keys the call reads still ends in one failed result
            answer = s => new Reply { Body = Page("RETURN_STATUS=0") };
            var broken = Assert.Single(Run(new APIGetFileDetail("\\x.txt")));
            Assert.False(broken.Result);
        }

        [Fact]
        public void UploadSendsTheMultipartBodyAndReportsProgress()
        {
            answer = s => new Reply { Body = Page("RETURN_STATUS=0", "RETURN_STATUSDESCR=", "RETURN_DATE=x", "RETURN_FILEID=77") };
            byte[] data = Encoding.UTF8.GetBytes("hello upload");
            var file = new UploadFileInfo { FileName = "h.txt", FileStreamReader = new MemoryStream(data), Offset = 0,
                CreateTime = DateTime.UtcNow, ModifyTime = DateTime.UtcNow, FileDescription = "", FileCaption = "" };
            long progressed = 0;

            var r = Assert.Single(Run(new APIUpload("\\docs", new List<UploadFileInfo> { file }, p => progressed += p.DoneThisTime, true)));

            Assert.True(r.Result);
            Assert.Equal(77, r.ObjValue);
            Assert.Equal(data.Length, progressed);
            Seen req = Assert.Single(requests);
            Assert.Equal("/API/file/Upload.aspx", req.Path);
            Assert.Equal("?folderpath=%5Cdocs&overwrite=true&offset=0&AutoCreateParentFolder=true&sesID=SES1", req.Query);
            Assert.Equal("multipart/form-data; boundary=gL6Ij5KM7gL6gL6ae0Ef1cH2Ij5KM7", req.ContentType);
            string body = Encoding.UTF8.GetString(req.Body);
            Assert.Contains("name=\"numFiles\"\r\n\r\n1\r\n", body);
            Assert.Contains("name=\"fileSize0\"\r\n\r\n12\r\n", body);
            Assert.Contains("filename=\"h.txt\"\r\nContent-Type: application/octet-stream\r\n\r\nhello upload\r\n--gL6Ij5KM7gL6gL6ae0Ef1cH2Ij5KM7--\r\n", body);
        }

        [Fact]
        public void DownloadWritesTheBodyOrTakesTheErrorFromTheHeaders()
        {
            var target = new MemoryStream();
            answer = s => new Reply { Bytes = new byte[] { 1, 2, 3, 4 } };
            var ok = Assert.Single(Run(new APIDownloadFile("\\f.bin", target, null, false, 0, CancellationToken.None)));
            Assert.True(ok.Result);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, target.ToArray());
            Assert.Contains("outputErrorInHeader=true&sesID=SES1&filePath=%5Cf.bin", requests[0].Query);

            answer = s => new Reply { Body = "ignored", Headers = { ["RETURN_STATUS"] = "2", ["RETURN_STATUSDESCR"] = "File not found" } };
            var missing = Assert.Single(Run(new APIDownloadFile("\\g.bin", new MemoryStream(), null, false, 0, CancellationToken.None)));
            Assert.False(missing.Result);
            Assert.Equal(2, missing.status);
            Assert.Equal("File not found", missing.Description);

            var cts = new CancellationTokenSource();
            cts.Cancel();
            var cancelled = Assert.Single(Run(new APIDownloadFile("\\h.bin", new MemoryStream(), null, false, 0, cts.Token)));
            Assert.False(cancelled.Result);
            Assert.Equal(1000, cancelled.status);
        }

        [Fact]
        public void PageUrlsCarryTheSessionAndEscapedValues()
        {
            string baseUrl = WellaNoSystem.Instance.UrlBase;
            string camera = new API_ViewCamera().GetCameraUrl("cam 1&2");

            Assert.Equal(baseUrl + "/api/secure/autologon.aspx?sesID=SES1&gotoURL="
                + Uri.EscapeDataString(baseUrl + "/api/camera/visitonlineplayer.aspx?sesID=SES1&cameraname=cam%201%262"), camera);
        }
    }
}
