/*
 * Runs an HTTP server that listens on loopback only. StartServer binds the port and starts a
 * background accept thread, which gives each connection its own background thread. That thread
 * parses requests in a keep-alive loop and passes each one to Dispatch. Dispatch runs the EXECUTE
 * command or a CommandHandler found by reflection from the verb, then drains any unread body. A
 * NOTIFY request instead hands its connection to NotifyManager. All open connections sit in one
 * shared set that StopService closes.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DataContract;
using TALRORO.Common;
using WebDAVProxyCore.Command;
using WebDAVProxyCore.Command.ClientCommandHelper;
using WebDAVProxyCore.CommandHandler;
using WebDAVProxyCore.Http;
using WebDAVProxyCore.Notify;
using WebDAVProxyCore.Util;

namespace WebDAVProxyCore.Server
{
    /// <summary>
    /// The service's local HTTP server. Each connection gets its own thread and is kept alive across
    /// requests. A request goes to the CommandHandler class named after its verb; a NOTIFY connection
    /// becomes a notification channel (NotifyManager); EXECUTE requests go to the EXECUTE command.
    /// </summary>
    public class HttpServer
    {
        /// <summary>
        /// StartServer reads this when it binds, so a change made after starting does not move the
        /// listener.
        /// </summary>
        public static int Port { get; set; } = 40960;

        /// <summary>
        /// Port of a TLS listener; this server has none, so it names the plain port.
        /// </summary>
        public static int SslPort
        {
            get { return Port; }
        }

        /// <summary>
        /// Header by which a notification client names its Windows user (SSID).
        /// </summary>
        public const string WinSSIDHeader = "x-WinSSID";

        private TcpListener listener;
        private Thread acceptThread;
        private volatile bool stopping;
        /// <summary>
        /// Serves as a concurrent set of open connections (the values are always 0), so StopService
        /// can close every one of them.
        /// </summary>
        private readonly ConcurrentDictionary<TcpClient, byte> connections = new ConcurrentDictionary<TcpClient, byte>();

        public void StartServer()
        {
            if (LogUtil.log == null)
            {
                LogUtil.log = new TalroroLog();
            }
            stopping = false;
            // Bound to IPAddress.Loopback, so only clients on this machine can connect.
            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            acceptThread = new Thread(AcceptLoop);
            acceptThread.Name = "HttpServer-" + Port;
            acceptThread.IsBackground = true;
            acceptThread.Start();
            LogUtil.LogInfo("[HttpServer] - listening on port " + Port);
        }

        public void StopService()
        {
            // Set before the listener stops, so the accept thread, whose AcceptTcpClient then
            // throws, leaves its loop without logging an error.
            stopping = true;
            try
            {
                listener?.Stop();
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex);
            }
            // Closing each client makes a read blocked on its thread throw, which ends that
            // connection's loop.
            foreach (var c in connections.Keys)
            {
                try
                {
                    c.Close();
                }
                catch
                {
                }
            }
            connections.Clear();
        }

        private void AcceptLoop()
        {
            while (!stopping)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception ex)
                {
                    // Outside a stop the exception is logged. Either way the loop ends, and no
                    // further connections are accepted.
                    if (!stopping)
                    {
                        LogUtil.LogError("[HttpServer] - accept: " + ex.Message);
                    }
                    break;
                }
                // Registered before its thread starts, so StopService can close it even if the
                // thread has not yet run.
                connections.TryAdd(client, 0);
                Thread t = new Thread(() => HandleConnection(client));
                t.Name = "HttpConnection";
                t.IsBackground = true;
                t.Start();
            }
        }

        private void HandleConnection(TcpClient client)
        {
            // Tells finally whether the connection now belongs to the notification channel, whose
            // close handler removes and closes it.
            bool keepOpen = false;
            try
            {
                client.NoDelay = true;
                NetworkStream stream = client.GetStream();
                BinaryReader reader = new BinaryReader(stream, Encoding.UTF8);
                BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8);
                while (!stopping && !WellaNoSystem.Instance.IsShuttingDown)
                {
                    HttpRequest request = new HttpRequest(reader);
                    // A request line that fails to parse ends the loop, and finally then closes
                    // the connection.
                    if (!request.ParseHttpCommand())
                    {
                        break;
                    }
                    request.ReadHeader();

                    if (string.Compare(request.HttpCmd, "NOTIFY", true) == 0)
                    {
                        keepOpen = true;
                        // The connection leaves this loop for good; ServeNotify's close handler
                        // removes and closes it, so finally must leave it alone.
                        ServeNotify(client, request, reader, writer);
                        return;
                    }

                    HttpResponse response = new HttpResponse(writer);
                    // A false Dispatch (the 500 path) or a request with ToCloseConnection set ends
                    // the keep-alive loop.
                    if (!Dispatch(request, response) || request.ToCloseConnection)
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors after StopService come from the sockets it closed, so they are not
                // logged.
                if (!stopping)
                {
                    LogUtil.LogInfo("[HttpServer] - connection closed: " + ex.Message);
                }
            }
            finally
            {
                if (!keepOpen)
                {
                    connections.TryRemove(client, out _);
                    try
                    {
                        client.Close();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Runs one request; returns false when the connection can not be used for another request.
        /// </summary>
        public static bool Dispatch(HttpRequest request, HttpResponse response)
        {
            // Upper-cased so verbs match the handler class names in any case; for example "unlock"
            // finds the UNLOCK class.
            string verb = (request.HttpCmd ?? "").ToUpperInvariant();
            try
            {
                if (verb == "EXECUTE")
                {
                    new EXECUTE().Process(request, response);
                }
                else
                {
                    CommandHandlerBase handler = CreateHandler(verb);
                    if (handler == null)
                    {
                        // An unknown verb still has its body read off first, so the 405 leaves the
                        // connection usable for the next request.
                        DrainBody(request);
                        response.HttpStatusCode = 405;
                        response.HttpStatusDescription = "Method Not Allowed";
                        response.AddHeader("Content-Length", "0");
                        response.OutputHeader("");
                        return true;
                    }
                    handler.Execute(request, response);
                }
                // Runs after every handled request, because body bytes a handler left unread would
                // otherwise be parsed as the next request line.
                DrainBody(request);
                return true;
            }
            catch (Exception ex)
            {
                LogUtil.LogError("[HttpServer] - " + verb + " " + request.RequestPath + ": " + ex.Message + " -- " + ex.StackTrace);
                try
                {
                    response.HttpStatusCode = 500;
                    response.HttpStatusDescription = "Internal Server Error";
                    response.AddHeader("Content-Length", "0");
                    response.AddHeader("Connection", "close");
                    response.OutputHeader("");
                }
                catch
                {
                }
                // After a 500 with Connection: close, the stream's position is unknown, so the
                // caller must drop the connection.
                return false;
            }
        }

        /// <summary>
        /// The handler of a verb: the CommandHandler class of that name; SEARCH (advertised by DASL)
        /// is the client search.
        /// </summary>
        public static CommandHandlerBase CreateHandler(string verb)
        {
            // SEARCH is mapped by hand because its handler class is not named after the verb.
            if (verb == "SEARCH")
            {
                return new ClientSearch();
            }
            // A verb containing a dot could reach a type in a nested namespace, so it is refused;
            // an empty verb has no class.
            if (string.IsNullOrEmpty(verb) || verb.IndexOf('.') >= 0)
            {
                return null;
            }
            // Looks the type up in the handlers' own assembly and namespace, so "UNLOCK" resolves
            // to WebDAVProxyCore.CommandHandler.UNLOCK. Abstract types and non-handlers give null,
            // and Activator needs a public parameterless constructor.
            Type t = typeof(CommandHandlerBase).Assembly.GetType(typeof(CommandHandlerBase).Namespace + "." + verb);
            if (t == null || t.IsAbstract || !typeof(CommandHandlerBase).IsAssignableFrom(t))
            {
                return null;
            }
            return (CommandHandlerBase)Activator.CreateInstance(t);
        }

        /// <summary>
        /// Reads what a handler left of the request body, so the next request on the connection starts
        /// at its request line.
        /// </summary>
        private static void DrainBody(HttpRequest request)
        {
            string te;
            bool chunked = request.Headers.TryGetValue("Transfer-Encoding", out te) && string.Compare(te, "chunked", true) == 0;
            // There is nothing to drain when the body is neither chunked nor of positive length.
            if (!chunked && request.ContentLength <= 0)
            {
                return;
            }
            byte[] buf = new byte[64 * 1024];
            while (!WellaNoSystem.Instance.IsShuttingDown)
            {
                // Reads and discards up to 64 KiB per pass until the body returns no more bytes.
                int n = request.ReadBodyContentPurely(buf, 0, buf.Length);
                if (n <= 0)
                {
                    break;
                }
            }
        }

        private void ServeNotify(TcpClient client, HttpRequest request, BinaryReader reader, BinaryWriter writer)
        {
            NotifyClient nc = new NotifyClient();
            nc.RemoteReader = reader;
            nc.RemoteWriter = writer;
            nc.RemoteClient = client.Client.RemoteEndPoint?.ToString();

            string ssid;
            // Without an x-WinSSID header, GetConstructDataSet is first called with the request's
            // WindowsSSID, and that value is then used as the SSID.
            if (!request.Headers.TryGetValue(WinSSIDHeader, out ssid) || string.IsNullOrEmpty(ssid))
            {
                request.GetConstructDataSet(request.WindowsSSID);
                ssid = request.WindowsSSID;
            }
            // The close handler does for this NOTIFY connection what HandleConnection's finally
            // skipped: it drops the connection from the set and closes it.
            nc.RemoteClosedHandler += () =>
            {
                connections.TryRemove(client, out _);
                try
                {
                    client.Close();
                }
                catch
                {
                }
            };
            NotifyManager.Instance.Register(nc);
            // Registered twice: once in the general list and once keyed by the SSID, which is
            // empty when none was found.
            NotifyManager.Instance.RegisterWithSSID(ssid ?? "", nc);
            LogUtil.LogInfo("[HttpServer] - NOTIFY client " + nc.RemoteClient + " registered, ssid=" + ssid);

            nc.StartReadMessage();
            // The close handler also runs once StartReadMessage returns. Its try block covers a
            // client that is already closed.
            nc.RemoteClosedHandler?.Invoke();
        }
    }
}
