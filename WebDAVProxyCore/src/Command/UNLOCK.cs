/*
 * Handles a WebDAV UNLOCK: ordinary paths are relayed upstream, and system files are answered
 * locally with 204.
 */
using System;
using System.Collections.Concurrent;
using System.Text;

using WebDAVProxyCore.Http;
using WebDAVProxyCore.Util;
using WebDAVProxyCore.Notify;

namespace WebDAVProxyCore.Command
{
    public class UNLOCK : CommandBase
    {
        protected override void Process()
        {
            RelayRequest(false);

            string parentFolderPath = Utility.GetParentPath(_request.RequestPath);
            // Clears the PROPFIND cache for this path after relaying, so a later listing is not
            // served from an entry cached before the unlock.
            this._reqCache.ClearFilePROPFINDCache(_request.RequestPath);
        }

        protected override void ProcessSystemFile()
        {
            // The body is consumed and not forwarded, and a zero-length 204 goes back without
            // contacting upstream.
            _request.ReadWholeBodyContent();

            StringBuilder sb = new StringBuilder();
            sb.StandardAppendLine("HTTP/1.1 204 No Content");
            sb.StandardAppendLine("Date: " + Utility.GetGMTDateString(DateTime.Now));
            sb.StandardAppendLine("Content-Length:0");
            sb.StandardAppendLine("");

            _response.Send(sb.ToString());
        }
    }
}
