using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using TALRORO.Common;
using TALRORO.Common.Util;
using WebDAVProxyCore.Http;
using WebDAVProxyCore.StorageProvider;

namespace WebDAVProxyCore.Tests
{
    /// <summary>
    /// A private data folder and a cloud address on this machine (never used by these tests), set before
    /// any test runs; helpers that run requests through the first commit's parser and writer.
    /// </summary>
    internal static class TestEnv
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "webdavcore-tests-" + Guid.NewGuid().ToString("N"));

        [ModuleInitializer]
        internal static void Init()
        {
            WebDAVCacheDir.SetCacheRootPath(Path.Combine(Root, "cache"));
            TALRORO.Common.Util.LogUtil.LogFilePath = Path.Combine(Root, "test.log");
            WellaNoSystem.Instance.UrlBase = "http://127.0.0.1:9";
        }

        public static HttpRequest Request(string raw, byte[] body = null)
        {
            MemoryStream ms = new MemoryStream();
            byte[] head = Encoding.UTF8.GetBytes(raw);
            ms.Write(head, 0, head.Length);
            if (body != null)
                ms.Write(body, 0, body.Length);
            ms.Position = 0;
            HttpRequest req = new HttpRequest(new BinaryReader(ms));
            req.ParseHttpCommand();
            req.ReadHeader();
            return req;
        }

        /// <summary>A folder with hello.txt ("hello world") and doc.docx.</summary>
        public static LocalStorageProvider Storage()
        {
            string dir = Path.Combine(Root, "store-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "hello.txt"), "hello world");
            File.WriteAllText(Path.Combine(dir, "doc.docx"), "doc");
            return new LocalStorageProvider(dir);
        }

        /// <summary>Runs one request through the named handler; the raw response comes back.</summary>
        public static string Run(string verb, string raw, IStorageProvider provider, byte[] body = null)
        {
            HttpRequest req = Request(raw, body);
            MemoryStream output = new MemoryStream();
            HttpResponse resp = new HttpResponse(new BinaryWriter(output));
            Server.HttpServer.CreateHandler(verb).Execute(req, resp, provider);
            return Encoding.UTF8.GetString(output.ToArray());
        }

        public static int Status(string response)
        {
            return int.Parse(response.Split(' ')[1]);
        }

        public static string Body(string response)
        {
            return response.Substring(response.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4);
        }
    }
}
