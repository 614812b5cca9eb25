/*
 * Exception carrying only a message; HttpResponse throws it when writing cached data to the client
 * fails.
 */
using System;

namespace WebDAVProxyCore.Exceptions
{
    public class ClientDisconnectException : Exception
    {
        public ClientDisconnectException(String msg)
            : base(msg)
        {
        }
    }
}
