using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using TALRORO.Common;
using TALRORO.Common.Util;
using WebDAVProxyCore.Http;

namespace WebDAVProxyCore.Tests
{
    /// <summary>
    /// A private data folder and a cloud address on this machine (never used by these tests), set before
    /// any test runs; a helper that reads a request through the service's own parser (HttpRequest).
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
    }
}
