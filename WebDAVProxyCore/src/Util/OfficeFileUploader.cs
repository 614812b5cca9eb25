/*
 * Declares an internal class, OfficeFileUploader, with no members.
 */
using TALRORO.Common;
using System.Collections.Concurrent;

namespace WebDAVProxyCore.Util
{
    internal class OfficeFileUploader
    {
    }
}
