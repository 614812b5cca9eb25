/*
 * Wraps another exception, reusing its message and keeping it as the inner exception.
 */
using System;

namespace WebDAVProxyCore.Exceptions
{
    public class CacheFileCreationException : Exception
    {
        public CacheFileCreationException(Exception ex) : base(ex.Message, ex)
        {
        }
    }
}
