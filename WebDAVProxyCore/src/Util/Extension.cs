/*
 * Small extension helpers. One appends CRLF-terminated lines. Two find a TcpClient's entry in the
 * system's active TCP table to report its state. One turns a lower-cased string into a hash-code
 * string. ReadLine reads a text line from a BinaryReader two characters at a time until a carriage
 * return, the end of the stream, or shutdown.
 */
using TALRORO.Common;
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace WebDAVProxyCore.Util
{
    public static class Extension
    {
        /// <summary>
        /// Always CRLF, whatever the platform's newline.
        /// </summary>
        public static void StandardAppendLine(this StringBuilder sb, string newline)
        {
            sb.Append(newline + "\r\n");
        }
        /// <summary>
        /// Matches on the local endpoint alone; Unknown when no entry is found.
        /// </summary>
        public static TcpState GetState(this TcpClient tcpClient)
        {
            var connection = IPGlobalProperties.GetIPGlobalProperties()
              .GetActiveTcpConnections()
              .FirstOrDefault(x => x.LocalEndPoint.Equals(tcpClient.Client.LocalEndPoint));
            return connection != null ? connection.State : TcpState.Unknown;
        }
        /// <summary>
        /// Requires both endpoints to match; a missing entry yields 0 (Unknown), so only
        /// Established returns true.
        /// </summary>
        public static bool SocketConnected(this TcpClient tcpClient)
        {
            var connection = IPGlobalProperties.GetIPGlobalProperties()
                 .GetActiveTcpConnections()
                 .FirstOrDefault(x => x.LocalEndPoint.Equals(tcpClient.Client.LocalEndPoint)
                                   && x.RemoteEndPoint.Equals(tcpClient.Client.RemoteEndPoint));
          
            TcpState stateOfConnection = connection != null ? connection.State : 0;
            return stateOfConnection == TcpState.Established;
        }
        public static string HashCode(this string str)
        {
            // Lower-casing first gives strings that differ only in case the same result.
            return (str.ToLower().GetHashCode()).ToString() ?? "";
        }

        /// <summary>
        /// Example "abc\r\n": the pairs a,b then c,\r keep "abc" and one more character is
        /// consumed, returning "abc"; for "ab\r\n" the pair \r,\n ends the line with "ab". Text
        /// beyond 1024 characters moves into a StringBuilder. End of stream or shutdown returns the
        /// partial text, or null when nothing was read.
        /// </summary>
        public static string ReadLine(this BinaryReader bReader)
        {
            int BufferSize = 1024; //line readed one time
            char[] buffer = new char[BufferSize];
            int i = 0;

            char[] cCurrent = new char[2];
            StringBuilder sb = null;
            bool foundReturn = false;
            while (!WellaNoSystem.Instance.IsShuttingDown)
            {
                int ret = bReader.Read(cCurrent, 0, 2);
                if (ret <= 0)
                    break;
                if (cCurrent[1] == '\r')
                {
                    buffer[i++] = cCurrent[0];
                    bReader.ReadChar();
                    foundReturn = true;
                }
                else if (cCurrent[0] == '\r')
                {//old client
                    foundReturn = true;
                }
                else
                {
                    buffer[i] = cCurrent[0];
                    buffer[i + 1] = cCurrent[1];
                    i = i + ret;
                    // i grows by two from zero, so it reaches exactly 1024 and the whole buffer is
                    // moved into the builder before reuse.
                    if (i >= BufferSize)
                    {
                        if (sb == null)
                            sb = new StringBuilder(BufferSize + 80);
                        sb.Append(buffer, 0, BufferSize);
                        i = 0;
                    }
                }
                if (foundReturn)
                {
                    if (sb == null)
                    {
                        if (i > 0)
                            return new string(buffer, 0, i);
                        else
                            return String.Empty;
                    }
                    else
                    {
                        if (i > 0)
                        {
                            sb.Append(buffer, 0, i);
                        }
                        return sb.ToString();
                    }
                }
            }

            if (sb != null)
            {
                if (i > 0)
                {
                    sb.Append(buffer, 0, i);
                }
                return sb.ToString();
            }
            else
            {
                if (i > 0)
                    return new string(buffer, 0, i);
                else
                    return null;
            }
        }
    }
}
