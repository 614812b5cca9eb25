/*
 * Exception for a lost network connection, built from a message alone or from a message plus the
 * exception that caused it.
 */
using System;
using WebDAVProxyCore.Http;

namespace WebDAVProxyCore.Exceptions
{
    public class NetworkDisconnectExceptions : Exception
    {
        public NetworkDisconnectExceptions(string msg, Exception ex)
            : base(msg, ex)
        {
        }

        public NetworkDisconnectExceptions(string msg)
            : base(msg)
        {
        }
    }
}
