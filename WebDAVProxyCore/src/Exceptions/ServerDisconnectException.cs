/*
 * Exception for a dropped server connection, built from a message alone or from a message plus the
 * exception that caused it.
 */
using System;
using WebDAVProxyCore.Http;

namespace WebDAVProxyCore.Exceptions
{
    public class ServerDisconnectException : Exception
    {
        public ServerDisconnectException(string msg, Exception ex)
            : base(msg, ex)
        {

        }

        public ServerDisconnectException(string msg)
            : base(msg)
        {
        }
    }
}
