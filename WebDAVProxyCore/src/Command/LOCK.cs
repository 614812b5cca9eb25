/*
 * Relays LOCK requests to the server. For system files it grants a lock locally: the
 * lock-discovery XML body carries a fresh opaquelocktoken, exclusive write scope and a one-hour
 * timeout, and the Lock-Token header returns the same token.
 */
using System;
using System.Text;
using WebDAVProxyCore.Util;

namespace WebDAVProxyCore.Command
{
    public class LOCK : CommandBase
    {
        protected override void Process()
        {
            RelayRequest(false);
            // The access time is set ten minutes back, well past GET's 30-second window, so the
            // next GET of this path revalidates its cached copy with the server.
            _reqCache.SetLastAccessTime(DateTime.Now.AddMinutes(-10));
        }

        protected override void ProcessSystemFile()
        {
            _request.ReadWholeBodyContent();

            // A new GUID per request, so every local lock gets a distinct token.
            string opaquelocktoken = "opaquelocktoken:" + System.Guid.NewGuid().ToString();
            StringBuilder bufferResult = new StringBuilder();
            bufferResult.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            bufferResult.Append("<D:prop xmlns:D=\"DAV:\"><D:lockdiscovery><D:activelock><D:locktype><D:write/></D:locktype><D:lockscope><D:exclusive/></D:lockscope><D:depth>0</D:depth><D:owner><D:href></D:href></D:owner><D:timeout>Second-3600</D:timeout>");
            bufferResult.Append("<D:locktoken><D:href>" + opaquelocktoken + "</D:href></D:locktoken><D:lockroot>");
            bufferResult.Append("<D:href>http://" + _request.CustDomain + "/" + Utility.EncodingXMLContent(_request.RequestPath) + "</D:href></D:lockroot></D:activelock></D:lockdiscovery></D:prop>");

            StringBuilder bufferFirst = new StringBuilder();
            bufferFirst.StandardAppendLine("HTTP/1.1 200 OK");
            bufferFirst.StandardAppendLine("Lock-Token: " + opaquelocktoken);
            bufferFirst.StandardAppendLine("Content-Length: " + Encoding.UTF8.GetByteCount(bufferResult.ToString()));
            bufferFirst.StandardAppendLine("Date: " + Utility.GetGMTDateString(DateTime.Now));
            bufferFirst.StandardAppendLine("");
            _response.Send(bufferFirst.ToString());
            _response.Send(bufferResult.ToString());
        }
    }
}
