/*
 * Answers a WebDAV OPTIONS request with a fixed 200 response that has no body. The response lists
 * the DAV compliance classes and supported methods, plus CORS headers for browser clients.
 */
using System;
using WebDAVProxyCore.Util;

namespace WebDAVProxyCore.CommandHandler
{
    public class OPTIONS : CommandHandlerBase
    {
        protected override void Process()
        {
            _response.HttpStatusCode = 200;
            _response.HttpStatusDescription = "Success";
            // Content-Length is zero because only headers are written, through OutputHeader with
            // an empty string at the end.
            _response.AddHeader("Content-Length", "0");
            _response.AddHeader("MS-Author-Via", "DAV");
            // Compliance classes 1, 2 and 3 tell WebDAV clients that locking is offered. The
            // remaining tokens name extensions.
            _response.AddHeader("DAV", "1, 2, 3, paging, resumable-upload");
            _response.AddHeader("DASL", "<DAV:sql>");
            _response.AddHeader("Public", "OPTIONS, GET, HEAD, DELETE, PUT, COPY, MOVE, MKCOL, PROPFIND, PROPPATCH, LOCK, UNLOCK");
            // Public and Allow carry the same twelve methods, so a client that reads either header
            // sees one list.
            _response.AddHeader("Allow", "OPTIONS, GET, HEAD, DELETE, PUT, COPY, MOVE, MKCOL, PROPFIND, PROPPATCH, LOCK, UNLOCK");
            _response.AddHeader("Access-Control-Allow-Origin", "*");
            _response.AddHeader("Access-Control-Allow-Credentials", "true");
            _response.AddHeader("Access-Control-Allow-Methods", "ACL, CANCELUPLOAD, CHECKIN, CHECKOUT, COPY, DELETE, GET, HEAD, LOCK, MKCALENDAR, MKCOL, MOVE, OPTIONS, POST, PROPFIND, PROPPATCH, PUT, REPORT, SEARCH, UNCHECKOUT, UNLOCK, UPDATE, VERSION-CONTROL");
            // The WebDAV request headers (Depth, Destination, Overwrite, Lock-Token, If) are
            // listed here so that browser preflight checks accept them.
            _response.AddHeader("Access-Control-Allow-Headers", "Overwrite, Destination, Content-Type, Depth, User-Agent, Translate, Range, Content-Range, Timeout, X-File-Size, X-Requested-With, If-Modified-Since, X-File-Name, Cache-Control, Location, Lock-Token, If");
            _response.AddHeader("Access-Control-Expose-Headers", "DAV, content-length, Allow");
            _response.OutputHeader("");
        }
    }
}
