using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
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
        private readonly HttpClient http = new HttpClient(new SocketsHttpHandler { UseCookies = false });

        public Service()
        {
            ThreadPool.SetMinThreads(64, 64);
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
                Console.Error.WriteLine("DBG wait " + i + " " + (bool)App.Connected + " " + App.Dbg());
            }
            Assert.True(App.Items.TryTake(out _), "the app did not register");
        }

        public void Dispose()
        {
            serviceMgr.StopServie();
            Cloud.Stop();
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
    /// The desktop app's end of the notify channel: 008's NotifyClient, loaded a second time so that it has
    /// statics of its own, as it has in the app's own process (here the app and the service share one).
    /// It keeps the transfer items it gets and answers the encryption-key prompt with Key.
    /// </summary>
    public sealed class App
    {
        private static readonly Assembly Contract = new AssemblyLoadContext("desktop-app")
            .LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, "DataContract.dll"));
        private readonly dynamic client = Activator.CreateInstance(Contract.GetType("DataContract.NotifyClient"));
        public readonly BlockingCollection<dynamic> Items = new BlockingCollection<dynamic>();
        public readonly ConcurrentQueue<string> KeyPrompts = new ConcurrentQueue<string>();
        public string Key;

        public App(int port)
        {
            On("NewTransferItemHandler", item => Items.Add(item));
            On("EnterEncKeyHandler", msg =>
            {
                KeyPrompts.Enqueue((string)msg.FileName);
                dynamic reply = New("EncryptionKeyMessage");
                reply.NewKey = Key;
                msg.NotifyClient.SendMessageWithSession(reply, (string)msg.SesID, 0);
            });
            client.ConnectToProxy("127.0.0.1", port);
        }

        public string Dbg() { var f = Contract.GetType("DataContract.NotifyClient").GetField("NewTransferItemHandler"); object v = f.GetValue((object)client); var r = (System.IO.BinaryReader)((object)client).GetType().GetProperty("RemoteReader").GetValue((object)client); return (v == null ? "null" : v.GetType().ToString()) + " avail=" + ((System.Net.Sockets.NetworkStream)r.BaseStream).DataAvailable; }
        public bool Connected => client.isConnected();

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

        private static dynamic New(string name) => Activator.CreateInstance(Contract.GetType("DataContract.Command." + name));

        private void On(string handlerField, Action<dynamic> body)
        {
            FieldInfo f = Contract.GetType("DataContract.NotifyClient").GetField(handlerField);
            ParameterExpression p = Expression.Parameter(f.FieldType.GetGenericArguments()[0]);
            Action<object> call = o => { Console.Error.WriteLine("DBG got " + o); try { body(o); } catch (Exception e) { Console.Error.WriteLine("DBG " + e); } };
            f.SetValue((object)client, Expression.Lambda(f.FieldType, Expression.Invoke(Expression.Constant(call), Expression.Convert(p, typeof(object))), p).Compile());
        }
    }
}
