/*
 * Relays HEAD requests to the server. For system files it answers locally: 404 when SysFileCache
 * has no file, otherwise a 200 with Last-Modified taken from the cached file.
 */
using System;
using System.IO;
using System.Text;
using WebDAVProxyCore.Util;

namespace WebDAVProxyCore.Command
{
    public class HEAD : CommandBase
    {
        protected override void Process()
        {
            RelayRequest(false, false);
        }

        protected override void ProcessSystemFile()
        {
            // The request body is read in full before answering, even though nothing here uses it.
            _request.ReadWholeBodyContent();

            SysFileCache sysCache = new SysFileCache(_reqCache);
            FileInfo cacheFile = sysCache.GetCacheFile();
            if (cacheFile == null || !cacheFile.Exists)
            {
                _response.Output404();
                return;
            }

            StringBuilder buffer = new StringBuilder();
            buffer.StandardAppendLine("HTTP/1.1 200 OK");
            buffer.StandardAppendLine("Last-Modified: " + Utility.GetGMTDateString(cacheFile.LastWriteTime));
            // Content-Length is sent as 0, not the file size.
            buffer.StandardAppendLine("Content-Length: 0");
            buffer.StandardAppendLine("Date: " + Utility.GetGMTDateString(DateTime.Now));
            buffer.StandardAppendLine("");
            _response.Send(buffer.ToString());
        }
    }
}
