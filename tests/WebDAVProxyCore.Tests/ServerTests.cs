using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DataContract;
using DataContract.Command;
using ProtoBuf;
using WebDAVProxyCore.Command;
using WebDAVProxyCore.CommandHandler;
using WebDAVProxyCore.Http;
using WebDAVProxyCore.Notify;
using WebDAVProxyCore.Server;
using WebDAVProxyCore.StorageProvider;
using Xunit;

namespace WebDAVProxyCore.Tests
{
    /// <summary>
    /// The HTTP server on loopback, with the handlers over a local folder.
    /// </summary>
    public class ServerTests : IDisposable
    {
        private readonly HttpServer server = new HttpServer();
        private readonly LocalStorageProvider storage = TestEnv.Storage();

        public ServerTests()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            HttpServer.Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            CommandHandlerBase.StorageProviderFactory = (custID, rootPath, winSSID) => storage;
            server.StartServer();
        }

        public void Dispose()
        {
            server.StopService();
        }

        private static HttpResponse Exchange(NetworkStream stream, string request, out string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(request);
            stream.Write(bytes, 0, bytes.Length);
            HttpResponse resp = new HttpResponse(new BinaryReader(stream));
            resp.ParseHttpCommand();
            resp.ReadHeader();
            body = resp.ReadWholeBodyContent();
            return resp;
        }

        [Fact]
        public void Requests_OnOneKeptAliveConnection_ReachTheirHandlers()
        {
            using TcpClient client = new TcpClient("127.0.0.1", HttpServer.Port);
            NetworkStream s = client.GetStream();
            s.ReadTimeout = 10000;
            string body;

            Assert.Equal(201, Exchange(s, "PUT /new.txt HTTP/1.1\r\nHost: h\r\nContent-Length: 5\r\n\r\nabcde", out body).HttpCode);
            Assert.Equal(200, Exchange(s, "GET /new.txt HTTP/1.1\r\nHost: h\r\n\r\n", out body).HttpCode);
            Assert.Equal("abcde", body);
            Assert.Equal(201, Exchange(s, "COPY /new.txt HTTP/1.1\r\nHost: h\r\nDestination: http://h/copy.txt\r\n\r\n", out body).HttpCode);
            Assert.Equal(412, Exchange(s, "COPY /new.txt HTTP/1.1\r\nHost: h\r\nDestination: http://h/copy.txt\r\nOverwrite: F\r\n\r\n", out body).HttpCode);
            Assert.Equal(204, Exchange(s, "DELETE /new.txt HTTP/1.1\r\nHost: h\r\n\r\n", out body).HttpCode);
            Assert.Equal(404, Exchange(s, "GET /new.txt HTTP/1.1\r\nHost: h\r\n\r\n", out body).HttpCode);
            Assert.Equal(405, Exchange(s, "BREW /pot HTTP/1.1\r\nHost: h\r\n\r\n", out body).HttpCode);
            Assert.Equal("abcde", File.ReadAllText(storage.GetLocalPath("/copy.txt")));
        }

        [Fact]
        public void Lock_ThenUnlockWithItsToken()
        {
            using TcpClient client = new TcpClient("127.0.0.1", HttpServer.Port);
            NetworkStream s = client.GetStream();
            s.ReadTimeout = 10000;
            string body;

            HttpResponse locked = Exchange(s, "LOCK /hello.txt HTTP/1.1\r\nHost: h\r\nTimeout: Second-60\r\n\r\n", out body);
            string token = locked.Headers["Lock-Token"];

            Assert.Equal(409, Exchange(s, "UNLOCK /hello.txt HTTP/1.1\r\nHost: h\r\nLock-Token: <opaquelocktoken:other>\r\n\r\n", out body).HttpCode);
            Assert.Equal(204, Exchange(s, "UNLOCK /hello.txt HTTP/1.1\r\nHost: h\r\nLock-Token: " + token + "\r\n\r\n", out body).HttpCode);
        }

        [Fact]
        public void Notify_ConnectionReceivesTheServicesMessages_AndExecuteReachesItsHook()
        {
            using TcpClient app = new TcpClient("127.0.0.1", HttpServer.Port);
            NetworkStream s = app.GetStream();
            s.ReadTimeout = 10000;
            byte[] hello = Encoding.UTF8.GetBytes("NOTIFY / HTTP/1.1\r\nx-WinSSID: S-1-test\r\n\r\n");
            s.Write(hello, 0, hello.Length);

            BinaryMessage msg = null;
            Thread reader = new Thread(() => msg = Serializer.DeserializeWithLengthPrefix<BinaryMessage>(s, PrefixStyle.Fixed32));
            reader.Start();
            for (int i = 0; i < 50 && reader.IsAlive; i++)
            {
                NotifyManager.Instance.SendAsyncWithSSID("S-1-test", new TransferItem { ObjPath = "/x", Message = "hi" });
                reader.Join(200);
            }
            Assert.Equal("hi", ((TransferItem)msg.Command).Message);

            string received = null;
            EXECUTE.LockedFileIsClosedCommandHandler = cmd => received = cmd;
            using TcpClient cmdClient = new TcpClient("127.0.0.1", HttpServer.Port);
            string body;
            HttpResponse resp = Exchange(cmdClient.GetStream(), "EXECUTE /LOCKEDFILEISCLOSED HTTP/1.1\r\nHost: h\r\nContent-Length: 9\r\n\r\n12|\\a.doc", out body);
            Assert.Equal(200, resp.HttpCode);
            Assert.Equal("12|\\a.doc", received);
        }
    }
}
