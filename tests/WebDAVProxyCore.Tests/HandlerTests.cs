using System;
using System.IO;
using WebDAVProxyCore.CommandHandler.Entity;
using WebDAVProxyCore.StorageProvider;
using WebDAVProxyCore.Util;
using Xunit;

namespace WebDAVProxyCore.Tests
{
    /// <summary>
    /// The WebDAV handlers over a local folder.
    /// </summary>
    public class HandlerTests
    {
        [Theory]
        [InlineData("bytes=0-4", "bytes 0-4/11", "hello")]
        [InlineData("bytes=6-", "bytes 6-10/11", "world")]
        [InlineData("bytes=6-100", "bytes 6-10/11", "world")]
        public void Get_Range_AnswersThePart(string range, string contentRange, string body)
        {
            string resp = TestEnv.Run("GET", "GET /hello.txt HTTP/1.1\r\nHost: h\r\nRange: " + range + "\r\n\r\n", TestEnv.Storage());

            Assert.Equal(206, TestEnv.Status(resp));
            Assert.Contains("Content-Range: " + contentRange + "\r\n", resp);
            Assert.Equal(body, TestEnv.Body(resp));
        }

        [Theory]
        [InlineData("If-Modified-Since", 0, 304)]
        [InlineData("If-Modified-Since", -3600, 200)]
        [InlineData("If-None-Match", 0, 304)]
        public void Get_Conditional_AnswersNotModifiedForTheSameVersion(string header, int offsetSeconds, int status)
        {
            LocalStorageProvider storage = TestEnv.Storage();
            DateTime modified = File.GetLastWriteTime(storage.GetLocalPath("/hello.txt")).AddSeconds(offsetSeconds);
            string value = header == "If-None-Match"
                ? "\"" + modified.ToUniversalTime().Ticks + "\""
                : Utility.GetGMTDateString(modified);

            string resp = TestEnv.Run("GET", "GET /hello.txt HTTP/1.1\r\nHost: h\r\n" + header + ": " + value + "\r\n\r\n", storage);

            Assert.Equal(status, TestEnv.Status(resp));
        }

        [Theory]
        [InlineData("/hello.txt", "", 0, 423)]
        [InlineData("/hello.txt", "If: (<opaquelocktoken:not-this-one>)\r\n", 0, 412)]
        [InlineData("/doc.docx", "", -3600, 409)]
        [InlineData("/doc.docx", "", 0, 200)]
        public void Lock_Conflicts(string path, string ifHeader, int cookieOffsetSeconds, int status)
        {
            LocalStorageProvider storage = TestEnv.Storage();
            if (path == "/hello.txt")
                Assert.True(storage.Lock(path, new LockInfo { LockOwner = "alice" }).Result);
            string cookie = "";
            if (path == "/doc.docx")
            {
                DateTime seen = File.GetLastWriteTime(storage.GetLocalPath(path)).AddSeconds(cookieOffsetSeconds);
                cookie = "Cookie: LastModified=" + StringUtil.DateToUTCStringFull(seen) + "\r\n";
            }
            string body = "<?xml version=\"1.0\"?><D:lockinfo xmlns:D=\"DAV:\"><D:lockscope><D:exclusive/></D:lockscope>"
                + "<D:locktype><D:write/></D:locktype><D:owner><D:href>bob</D:href></D:owner></D:lockinfo>";

            string resp = TestEnv.Run("LOCK", "LOCK " + path + " HTTP/1.1\r\nHost: h\r\nTimeout: Second-600\r\n" + ifHeader + cookie
                + "Content-Length: " + body.Length + "\r\n\r\n", storage, System.Text.Encoding.UTF8.GetBytes(body));

            Assert.Equal(status, TestEnv.Status(resp));
        }
    }
}
