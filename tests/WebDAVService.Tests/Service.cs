using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using CloudStub;
using TALRORO.Common;
using TALRORO.Common.Util;
using WebDAVProxyCore;
using WebDAVProxyCore.Util;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebDAVService.Tests
{
    /// <summary>
    /// The service as its program starts it (ServiceMgr on a free port), over the cloud server stand-in
    /// with the users alice and bob; a private data folder holds the Windows user's settings (alice), and
    /// the desktop app is connected to the notify channel.
    /// </summary>
    public sealed class Service : IDisposable
    {
        public const string SSID = "S-1-5-21-1000";
        public readonly CloudServer Cloud = new CloudServer(dataDir: null);
        public readonly User Alice, Bob;
        public readonly string Root = Path.Combine(Path.GetTempPath(), "webdavsvc-tests-" + Guid.NewGuid().ToString("N"));
        public readonly int Port;
        public readonly App App;
        private readonly ServiceMgr serviceMgr = new ServiceMgr();
        private readonly HttpClient http = new HttpClient(new SocketsHttpHandler { UseCookies = false }) { Timeout = TimeSpan.FromSeconds(30) };

        public Service()
        {
            Cloud.Start(0);
            lock (Cloud.Store)
            {
                Alice = Cloud.Store.AddUser("alice", "pw", "alice@x");
                Bob = Cloud.Store.AddUser("bob", "pw", "bob@x");
            }
            WellaNoSystem.Instance.UrlBase = "http://127.0.0.1:" + Cloud.Port;
            WebDAVCacheDir.SetCacheRootPath(Root);
            TALRORO.Common.Util.LogUtil.LogFilePath = Path.Combine(Root, "test.log");
            SetPassword("pw");

            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            serviceMgr.StartService(Port);

            App = new App(Port);
            for (int i = 0; i < 100 && App.Items.Count == 0; i++)
            {
                WebDAVProxyCore.Notify.NotifyManager.Instance.SendAsyncWithSSID(SSID, new DataContract.Command.TransferItem { ObjPath = "/ping" });
                Thread.Sleep(100);
            }
            Assert.True(App.Items.TryTake(out _), "the app did not register");
        }

        public void Dispose()
        {
            serviceMgr.StopServie();
            Cloud.Stop();
            try
            {
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }

        public void SetPassword(string password)
        {
            Directory.CreateDirectory(Root);
            File.WriteAllText(Path.Combine(Root, SSID + "Settings.bin"), "Username=alice\nPassword=" + password + "\n");
        }

        public HttpResponseMessage Dav(string method, string path, string body = null, params string[] headers)
        {
            HttpRequestMessage req = new HttpRequestMessage(new HttpMethod(method), "http://127.0.0.1:" + Port + path);
            if (body != null)
                req.Content = new StringContent(body);
            for (int i = 0; i + 1 < headers.Length; i += 2)
                req.Headers.TryAddWithoutValidation(headers[i], headers[i + 1]);
            return http.Send(req);
        }

        /// <summary>EVT_LOGOFF, and waits until the clean-up has ended the session.</summary>
        public void Logoff()
        {
            Assert.Contains("\"Result\":true", Text(Dav("EXECUTE", "/EVT_LOGOFF", "")));
            for (int i = 0; i < 100 && ConstructDataSet.GetDataSetByWinSSID(SSID) != null; i++)
                Thread.Sleep(100);
            Thread.Sleep(300);
        }

        public static string Text(HttpResponseMessage r) => r.Content.ReadAsStringAsync().Result;

        public static string Header(HttpResponseMessage r, string name) =>
            r.Headers.Concat(r.Content.Headers).Where(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase))
                .Select(h => string.Join(", ", h.Value)).FirstOrDefault();

        public Node CloudNode(string path)
        {
            lock (Cloud.Store)
                return Cloud.Store.Get(Alice.Id, path);
        }

        public string CloudText(string path)
        {
            lock (Cloud.Store)
            {
                Node n = Cloud.Store.Get(Alice.Id, path);
                return n == null ? null : System.Text.Encoding.UTF8.GetString(Cloud.Store.Read(n));
            }
        }

        /// <summary>
        /// A file put straight into alice's cloud space. The service sees it when it next lists the folder
        /// (it trusts a listing for a few seconds), so tests put such files into folders it has not listed.
        /// </summary>
        public void CloudPut(string path, byte[] content)
        {
            lock (Cloud.Store)
            {
                Cloud.Store.MakeFolder(Alice.Id, Store.Parent(path), Alice.Id, true);
                Cloud.Store.PutFile(Alice.Id, path, content, Alice.Id, DateTime.UtcNow, DateTime.UtcNow);
            }
        }

        public FileLock CloudLock(string path)
        {
            lock (Cloud.Store)
                return Cloud.Store.FindLock(Alice.Id, path);
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<Service>
    {
    }

    /// <summary>
    /// The desktop app's end of the notify channel: DataContract's NotifyClient, loaded a second time so that it has
    /// statics of its own, as it has in the app's own process (here the app and the service share one).
    /// It keeps the transfer items it gets and answers the encryption-key prompt with Key.
    /// </summary>
    public sealed class App
    {
        private static readonly Assembly Contract = new OwnContext().LoadFromAssemblyName(new AssemblyName("DataContract"));
        private readonly dynamic client = Activator.CreateInstance(Contract.GetType("DataContract.NotifyClient"));
        public readonly BlockingCollection<dynamic> Items = new BlockingCollection<dynamic>();
        public readonly ConcurrentQueue<string> KeyPrompts = new ConcurrentQueue<string>();
        public readonly BlockingCollection<dynamic> LongPaths = new BlockingCollection<dynamic>();
        public string Key;

        public App(int port)
        {
            On("NewTransferItemHandler", item => Items.Add(item));
            On("LongPathMessageHandler", msg => LongPaths.Add(msg));
            On("EnterEncKeyHandler", msg =>
            {
                KeyPrompts.Enqueue((string)msg.FileName);
                dynamic reply = New("EncryptionKeyMessage");
                reply.NewKey = Key;
                msg.NotifyClient.SendMessageWithSession(reply, (string)msg.SesID, 0);
            });
            client.ConnectToProxy("127.0.0.1", port);
        }

        public void StopTransfer(string transferItemID)
        {
            dynamic stop = New("StopTransfer");
            stop.TransferItemID = transferItemID;
            client.SendMessage(stop);
        }

        /// <summary>The first item that matches, waiting up to 10 s; items before it are dropped.</summary>
        public dynamic Next(Func<dynamic, bool> match)
        {
            DateTime end = DateTime.Now.AddSeconds(10);
            dynamic item;
            while (Items.TryTake(out item, end - DateTime.Now > TimeSpan.Zero ? end - DateTime.Now : TimeSpan.Zero))
            {
                if (match(item))
                    return item;
            }
            return null;
        }

        /// <summary>DataContract with its own protobuf-net, which finds the message types by name in its own context.</summary>
        private sealed class OwnContext : AssemblyLoadContext
        {
            protected override Assembly Load(AssemblyName name)
            {
                string path = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
                return (name.Name == "DataContract" || name.Name.StartsWith("protobuf-net")) && File.Exists(path) ? LoadFromAssemblyPath(path) : null;
            }
        }

        private static dynamic New(string name) => Activator.CreateInstance(Contract.GetType("DataContract.Command." + name));

        private void On(string handlerField, Action<dynamic> body)
        {
            FieldInfo f = Contract.GetType("DataContract.NotifyClient").GetField(handlerField);
            ParameterExpression p = Expression.Parameter(f.FieldType.GetGenericArguments()[0]);
            Action<object> call = o => body(o);
            f.SetValue((object)client, Expression.Lambda(f.FieldType, Expression.Invoke(Expression.Constant(call), Expression.Convert(p, typeof(object))), p).Compile());
        }
    }
}
