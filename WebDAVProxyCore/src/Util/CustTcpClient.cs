/*
 * A TcpClient that can wrap its connection in a TLS client stream authenticated against
 * SystemUtil.Host. It accepts only certificates with no policy errors. GetNetworkStream caches a
 * single stream with 30-second timeouts. GetSslStream must therefore be called first, or the plain
 * stream is cached for good.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace WebDAVProxyCore.Util
{
    public class CustTcpClient : TcpClient
    {
        /// <summary>
        /// The SslStream is built once and returned on later calls; SslProtocols.None lets the
        /// operating system choose the protocol, and a failed handshake returns null.
        /// </summary>
        public SslStream GetSslStream()
        {
            if (sslStream != null)
                return sslStream;

            NetworkStream ns = GetStream();
            sslStream = new SslStream(ns, false, new RemoteCertificateValidationCallback(CertificateValidationCallback));
            try
            {
                sslStream.AuthenticateAsClient(SystemUtil.Host, null, SslProtocols.None, false);
            }
            catch
            {
                sslStream = null;
                return null;
            }
            return sslStream;
        }

        /// <summary>
        /// Prefers the TLS stream when one exists; the timeouts are set only once, when the stream
        /// is first cached.
        /// </summary>
        public Stream GetNetworkStream()
        {
            if (networkStream == null)
            {
                if (sslStream != null)
                {
                    networkStream = sslStream;
                }
                else
                {
                    networkStream = GetStream();
                }
                networkStream.ReadTimeout = 30000;
                networkStream.WriteTimeout = 30000;
            }
            return networkStream;
        }


        /// <summary>
        /// Any chain, name or availability error rejects the certificate.
        /// </summary>
        private static bool CertificateValidationCallback(Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors != SslPolicyErrors.None)
            {
                return false;
            }
            return true;
        }

        private SslStream sslStream;
        private Stream networkStream = null;
    }
}
