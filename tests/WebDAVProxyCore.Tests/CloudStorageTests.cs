using System;
using System.Text;
using CloudStub;
using TALRORO.Common;
using TALRORO.WindowsPhoneDataEntities.MOD;
using WebDAVProxyCore.StorageProvider;
using WebDAVProxyCore.Util;
using Xunit;

namespace WebDAVProxyCore.Tests
{
    /// <summary>
    /// The WebDAV handlers over the cloud storage, against the cloud server stand-in on loopback.
    /// </summary>
    [Collection("LocalDB")]
    public class CloudStorageTests : IDisposable
    {
        private readonly CloudServer server = new CloudServer(dataDir: null);

        public CloudStorageTests()
        {
            server.Start(0);
            server.Store.AddUser("ann", "pw1", "ann@example.com");
            WellaNoSystem.Instance.UrlBase = "http://127.0.0.1:" + server.Port;
        }

        public void Dispose()
        {
            server.Stop();
            WellaNoSystem.Instance.UrlBase = "http://127.0.0.1:9";
        }

        [Fact]
        public void Folder_File_Copy_Move_Delete_ThroughTheCloud()
        {
            FuncResult<Customers> logon = new ApiUtil().APILogin("ann", "pw1");
            Assert.True(logon.Result, logon.Description);
            CloudStorageProvider cloud = new CloudStorageProvider(logon.ObjValue.CustomerID, "", "");
            byte[] text = Encoding.UTF8.GetBytes("hello cloud");

            Assert.Equal(201, TestEnv.Status(TestEnv.Run("MKCOL", "MKCOL /docs HTTP/1.1\r\nHost: h\r\n\r\n", cloud)));
            Assert.Equal(201, TestEnv.Status(TestEnv.Run("PUT", "PUT /docs/a.txt HTTP/1.1\r\nHost: h\r\nContent-Length: " + text.Length + "\r\n\r\n", cloud, text)));
            Assert.Equal(201, TestEnv.Status(TestEnv.Run("COPY", "COPY /docs/a.txt HTTP/1.1\r\nHost: h\r\nDestination: http://h/b.txt\r\n\r\n", cloud)));
            Assert.Equal(204, TestEnv.Status(TestEnv.Run("MOVE", "MOVE /b.txt HTTP/1.1\r\nHost: h\r\nDestination: http://h/docs/c.txt\r\n\r\n", cloud)));
            Assert.Equal(204, TestEnv.Status(TestEnv.Run("DELETE", "DELETE /docs/a.txt HTTP/1.1\r\nHost: h\r\n\r\n", cloud)));

            string listing = TestEnv.Run("PROPFIND", "PROPFIND /docs HTTP/1.1\r\nHost: h\r\nDepth: 1\r\n\r\n", cloud);
            Assert.Contains("/docs/c.txt</D:href>", listing);
            Assert.DoesNotContain("a.txt", listing);
            Assert.Equal("cloud", TestEnv.Body(TestEnv.Run("GET", "GET /docs/c.txt HTTP/1.1\r\nHost: h\r\nRange: bytes=6-\r\n\r\n", cloud)));
        }
    }
}
