using System;
using System.Net.Sockets;

namespace TALRORO.Common.Util
{
    /// <summary>
    /// Whether the cloud server can be reached.
    /// </summary>
    public static class CheckRemoteServer
    {
        public static int ConnectTimeoutMs = 3000;

        /// <summary>
        /// True when a TCP connection to the host ("name" or "name:port"; the port of UrlBase, else 80)
        /// succeeds, i.e. the service may work with the cloud rather than its cache alone.
        /// </summary>
        public static bool IfWorkwithCache(string host)
        {
            if (string.IsNullOrEmpty(host))
            {
                return false;
            }

            string name = host;
            int port = 80;
            Uri baseUri;
            if (Uri.TryCreate(WellaNoSystem.Instance.UrlBase, UriKind.Absolute, out baseUri))
            {
                port = baseUri.Port;
            }
            int colon = host.LastIndexOf(':');
            if (colon > 0 && int.TryParse(host.Substring(colon + 1), out int p))
            {
                name = host.Substring(0, colon);
                port = p;
            }
            bool ok = false;
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    ok = client.ConnectAsync(name, port).Wait(ConnectTimeoutMs) && client.Connected;
                }
            }
            catch (Exception)
            {
                ok = false;
            }
            return ok;
        }
    }
}
