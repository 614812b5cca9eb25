/*
 * Serves two roles. Built on a BinaryWriter, it writes status lines, headers and bodies to the
 * client, optionally mirroring every sent byte into a ReqCache. Built on a BinaryReader, it parses
 * a stored response, which is how cached files are replayed. SendCacheData and SendCachedFileData
 * open a cache file and let a reader-side instance parse its status line and headers. They then
 * send a rebuilt header block with a fresh Date, plus an ETag for the file variant, and stream the
 * rest in 256 KB chunks. The Output helpers set status code and description, then
 * OutputHeaderString merges queued headers with fixed ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using WebDAVProxyCore.Exceptions;
using WebDAVProxyCore.Util;
using TALRORO.Common;

namespace WebDAVProxyCore.Http
{
    public class HttpResponse : HttpParser
    {
        /// <summary>
        /// Backing value for HttpStatusCode; also set when a stored response's first line is
        /// parsed.
        /// </summary>
        public int HttpCode;
        public string HttpStatusDescription;
        /// <summary>
        /// Set only by the writer constructor; a reader-built instance has no writer, so Send,
        /// Flush, OutputStream and IsConnected need the writer role.
        /// </summary>
        private BinaryWriter writer;
        /// <summary>
        /// When set through EnableCache, receives a copy of every byte passed to Send.
        /// </summary>
        private ReqCache cache;

        public int HttpStatusCode
        {
            get { return HttpCode; }
            set
            {
                HttpCode = value;
            }
        }

        /// <summary>
        /// Headers queued for OutputHeaderString, separate from the base class's parsed Headers.
        /// Keys compare case-sensitively, so a later AddHeader replaces a value only when the case
        /// matches.
        /// </summary>
        private Dictionary<string, string> _headers = new Dictionary<string, string>();

        public HttpResponse(BinaryWriter _writer)
        {
            writer = _writer;
        }

        public HttpResponse(BinaryReader _reader)
            : base(_reader)
        {
        }

        /// <summary>
        /// Reports only that the stream exists and is writable.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                if (writer.BaseStream != null && writer.BaseStream.CanWrite)
                    return true;
                else
                    return false;
            }
        }

        public Stream OutputStream
        {
            get { return writer.BaseStream; }
        }

        public void AddHeader(string key, string value)
        {
            _headers[key] = value;
        }

        /// <summary>
        /// Reads the status code from the second word; a non-number is logged and rethrown. A line
        /// with fewer than three words is only logged, leaving HttpCode at 0. Returns the line
        /// unchanged.
        /// </summary>
        protected override string ParseFirstLine(string firstLine)
        {
            string[] arrs = firstLine.Split(' ');
            if (arrs.Count() > 2)
            {
                try
                {
                    HttpCode = int.Parse(arrs[1]);
                }
                catch (Exception ex)
                {
                    LogUtil.LogError("HttpResponse.ParseFirstLine/ firstLine: " + firstLine + " arrs.Count(): " + arrs.Count().ToString() + "---" + ex.Message + "---" + ex.StackTrace);
                    throw ex;
                }
                for (int i = 2; i < arrs.Count(); i++)
                {
                    // Each word is appended with a trailing space, e.g. "HTTP/1.1 404 Not Found"
                    // gives "Not Found ".
                    HttpStatusDescription += arrs[i] + " ";
                }
            }
            else
            {
                LogUtil.LogError("HttpResponse.ParseFirstLine/ firstLine: " + firstLine + " arrs.Count(): " + arrs.Count().ToString());
            }
            return firstLine;
        }

        public void Send(string content)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(content);
            Send(bytes, 0,bytes.Length);
        }

        /// <summary>
        /// Each call flushes the writer, so the bytes are handed to the stream before returning.
        /// The cache copy is written only after the client write succeeds; if that write throws,
        /// the cache misses those bytes too.
        /// </summary>
        public void Send(byte[] buffer, int offset, int count)
        {
            writer.Write(buffer, offset, count);
            writer.Flush();
            if (cache != null)
                cache.Write(buffer, offset, count);
        }

        public void Flush()
        {
            writer.BaseStream.Flush();
        }

        /// <summary>
        /// Once set, every later write, header block included, also goes to the cache, which then
        /// holds a raw response with status line and headers, the layout SendCacheData parses back.
        /// </summary>
        public void EnableCache(ReqCache _cache)
        {
            cache = _cache;
        }

        /// <summary>
        /// FileShare.ReadWrite lets the file be opened while another handle may still be writing
        /// it. The reader-side instance parses the status line first and the headers second, and
        /// the body loop reads fis directly from wherever header parsing left its position.
        /// </summary>
        public void SendCacheData(FileInfo fi)
        {
            using (FileStream fis = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                BinaryReader br = new BinaryReader(fis); //stream will be closed when <br> disposes
                HttpResponse cached_res = new HttpResponse(br);

                cached_res.ParseHttpCommand();

                cached_res.ReadHeader();

                // The stored status line is kept, and the stored headers are resent with Date set
                // to now.
                String resFirstLine = cached_res.ConstructResHeaderWithCurrentDate();
                try
                {
                    this.Send(resFirstLine);
                }
                catch (IOException)
                {
                    // An IOException while writing to the client becomes
                    // ClientDisconnectException, whose message says whether header or body was
                    // being sent.
                    throw new ClientDisconnectException("Send Cache Data (header) To client stopped");
                }

                byte[] _buffer = new byte[256 * 1024];
                int bytesInBuf = 0; 
                int length = 0;
                // Shutdown is checked before each chunk and ends the loop without an exception.
                while (!WellaNoSystem.Instance.IsShuttingDown)
                {
                    
                    bytesInBuf = fis.Read(_buffer, 0, _buffer.Length);
                    if (bytesInBuf <= 0)
                        break;

                    try
                    {
                        this.Send(_buffer, 0, bytesInBuf);
                    }
                    catch (IOException)
                    { //System.Net.Sockets.SocketException can not be cached since it is not IOException
                        throw new ClientDisconnectException("Send Cache Data (body) To client stopped");
                    }
                    length += bytesInBuf;
                }
            }
        }

        /// <summary>
        /// Same replay as SendCacheData, but the header block also gains an ETag derived from the
        /// stored Last-Modified.
        /// </summary>
        public void SendCachedFileData(FileInfo fi)
        {
            using (FileStream fis = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                BinaryReader br = new BinaryReader(fis); //stream will be closed when <br> disposes
                HttpResponse cached_res = new HttpResponse(br);

                cached_res.ParseHttpCommand();
                cached_res.ReadHeader();

                String resFirstLine = cached_res.ConstructDFHeaderWithETag();
                try
                {
                    this.Send(resFirstLine);
                }
                catch (IOException)
                {
                    throw new ClientDisconnectException("Send Cache Data (header) To client stopped");
                }

                byte[] _buffer = new byte[256 * 1024];
                int bytesInBuf = 0; 
                int length = 0;

                while (!WellaNoSystem.Instance.IsShuttingDown)
                {
                    bytesInBuf = fis.Read(_buffer, 0, _buffer.Length);
                    if (bytesInBuf <= 0)
                        break;

                    try
                    {
                        this.Send(_buffer, 0, bytesInBuf);
                    }
                    catch (IOException)
                    { //System.Net.Sockets.SocketException can not be cached since it is not IOException
                        throw new ClientDisconnectException("Send Cache Data (body) To client stopped");
                    }
                    length += bytesInBuf;
                }
            }
        }

        /// <summary>
        /// Rebuilds the header block from the parsed first line and Headers as key:value lines,
        /// with any Date set to now in GMT form. X-CacheEngine is added only if absent,
        /// X-LocalCache:true is always added, and the final empty line ends the block.
        /// </summary>
        public string ConstructResHeaderWithCurrentDate()
        {
            StringBuilder sb = new StringBuilder();
            sb.StandardAppendLine(httpFirstLine);
            foreach (KeyValuePair<string, string> kp in this.Headers)
            {
                if(String.Compare(kp.Key, "Date", true) == 0)
                    sb.StandardAppendLine("Date:" + Utility.GetGMTDateString(DateTime.Now));
                else
                    sb.StandardAppendLine(kp.Key + ":" + kp.Value);
            }

            if (!this.Headers.ContainsKey("X-CacheEngine"))
                sb.StandardAppendLine("X-CacheEngine:WellaNo WebDAV Proxy");

            sb.StandardAppendLine("X-LocalCache:true");
            sb.StandardAppendLine("");
            return sb.ToString();
        }

        public string ConstructDFHeaderWithETag()
        {
            String lastModified = "";
            StringBuilder sb = new StringBuilder();
            sb.StandardAppendLine(httpFirstLine);
            foreach (KeyValuePair<string, string> kp in this.Headers)
            {
                if (String.Compare(kp.Key, "Last-Modified", true) == 0)
                    lastModified = kp.Value;

                if (String.Compare(kp.Key, "Date", true) == 0)
                    sb.StandardAppendLine("Date:" + Utility.GetGMTDateString(DateTime.Now));
                else
                    sb.StandardAppendLine(kp.Key + ":" + kp.Value);
            }

            if (!String.IsNullOrEmpty(lastModified))
                sb.StandardAppendLine("ETag: \"" + StringUtil.StrToDate(lastModified).ToUniversalTime().Ticks.ToString() + "\"");

            if (!this.Headers.ContainsKey("X-CacheEngine"))
                sb.StandardAppendLine("X-CacheEngine:WellaNo WebDAV Proxy");

            sb.StandardAppendLine("X-LocalCache:true");
            sb.StandardAppendLine("");
            return sb.ToString();
        }

        /// <summary>
        /// Builds a 206 header for an inclusive byte range: startPos 0, endPos 99 and totalLen 1000
        /// give Content-Length 100 and Content-Range bytes 0-99/1000. An empty content type becomes
        /// image/jpeg. The text is only returned; the caller sends it.
        /// </summary>
        public string ConstructDFRes206Header(long startPos, long endPos, long totalLen, DateTime lastModifyTime, string contentType)
        {
            StringBuilder sb = new StringBuilder();
            sb.StandardAppendLine("HTTP/1.1 206 Partial content");
            sb.StandardAppendLine("Content-Length:" + (endPos - startPos + 1));
            sb.StandardAppendLine("Content-Type:" + (String.IsNullOrEmpty(contentType) ? "image/jpeg" : contentType));
            sb.StandardAppendLine("Accept-Ranges: bytes");
            sb.StandardAppendLine("Content-Range:bytes " + startPos + "-" + endPos + "/" + totalLen);

            sb.StandardAppendLine("Last-Modified:" + Utility.GetGMTDateString(lastModifyTime));

            sb.StandardAppendLine("X-CacheEngine:WellaNo WebDAV Proxy");
            sb.StandardAppendLine("Date: " + Utility.GetGMTDateString(DateTime.Now));
            sb.StandardAppendLine("Connection: keep-alive");

            sb.StandardAppendLine("Cache-Control:no-cache, no-store, must-revalidate");

            sb.StandardAppendLine("");
            return sb.ToString();
        }

        /// <summary>
        /// contentLength is written unchanged, so it must equal the body's byte count. X-LocalCache
        /// is added only when localCache is true.
        /// </summary>
        public string ConstructPROPResHeader(long contentLength, string firstLine, bool localCache = false)
        {
            StringBuilder sb = new StringBuilder();
            sb.StandardAppendLine(firstLine);
            sb.StandardAppendLine("Content-Length:" + contentLength.ToString());
            sb.StandardAppendLine("Content-Type:xml");
            sb.StandardAppendLine("X-CacheEngine:WellaNo WebDAV Proxy");
            sb.StandardAppendLine("Date: " + Utility.GetGMTDateString(DateTime.Now));
            sb.StandardAppendLine("Connection: keep-alive");

            sb.StandardAppendLine("Cache-Control:no-cache, no-store, must-revalidate");
            if (localCache)
                sb.StandardAppendLine("X-LocalCache:true");

            sb.StandardAppendLine("");
            return sb.ToString();
        }

        /// <summary>
        /// Sends header and XML body in one Send call. Content-Length uses sb.Length, a character
        /// count, which equals the UTF-8 byte count here because the body is plain ASCII.
        /// </summary>
        public void Output404()
        {
            StringBuilder sb = new StringBuilder();
            sb.StandardAppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sb.StandardAppendLine("<d:error xmlns:d=\"DAV:\">");
            sb.StandardAppendLine(" <d:responsedescription>Item doesn't exist</d:responsedescription>");
            sb.Append("</d:error>");
            this.HttpStatusCode = 404;
            this.HttpStatusDescription = "Resource Not Found";

            // These headers stay in _headers, so any later header output from this instance
            // repeats them.
            this.AddHeader("Content-Type", "application/xml; charset=utf-8");
            this.AddHeader("Content-Length", sb.Length + "");
            string header = OutputHeaderString("");
            Send(header + sb.ToString());
        }

        /// <summary>
        /// Like the other Output helpers, sets code and description, then sends only the header
        /// block, with Content-Length 0 unless one was queued through AddHeader beforehand.
        /// </summary>
        public void Output200()
        {
            this.HttpStatusCode = 200;
            this.HttpStatusDescription = "Success";

            OutputHeader("");
        }

        public void OutputFileHeader(Int64 fileLength, DateTime lastModifyTimeUtc, string eTag)
        {
            this.HttpStatusCode = 200;
            this.HttpStatusDescription = "Success";
            // The UTC time is converted to local before formatting, matching the DateTime.Now
            // values passed to GetGMTDateString elsewhere.
            this.AddHeader("Last-Modified", Utility.GetGMTDateString(lastModifyTimeUtc.ToLocalTime()));
            // Callers pass the bare tag; the quotes are added here.
            this.AddHeader("ETag", "\"" + eTag + "\"");
            this.AddHeader("Content-Length", fileLength + "");
            OutputHeader("");
        }

        public void Output201()
        {
            this.HttpStatusCode = 201;
            this.HttpStatusDescription = "Created";

            OutputHeader("");
        }

        public void Output204(string msg = "No Content")
        {
            this.HttpStatusCode = 204;
            this.HttpStatusDescription = msg;

            OutputHeader("");
        }

        public void Output302(string redirectURL)
        {
            this.HttpStatusCode = 302;
            this.HttpStatusDescription = "Http Redirection";

            this.AddHeader("Location", redirectURL);

            OutputHeader("");
        }

        /// <summary>
        /// The given time is formatted as passed, without the local conversion done in
        /// OutputFileHeader.
        /// </summary>
        public void Output304(DateTime lastModifed)
        {
            this.HttpStatusCode = 304;
            this.HttpStatusDescription = "Not modified";
            this.AddHeader("Last-Modified", Utility.GetGMTDateString(lastModifed));
            OutputHeader("");
        }


        public void Output403(string msg = "Forbidden")
        {
            this.HttpStatusCode = 403;
            this.HttpStatusDescription = msg;

            OutputHeader("");
        }

        public void Output409(string msg = "Conflict")
        {
            this.HttpStatusCode = 409;
            this.HttpStatusDescription = msg;

            OutputHeader("");
        }

        public void Output412(string msg = "Cannot refresh the lock as it does not exist")
        {
            this.HttpStatusCode = 412;
            this.HttpStatusDescription = msg;

            OutputHeader("");
        }

        public void Output422(string msg = "Permission denied to this object")
        {
            this.HttpStatusCode = 422;
            this.HttpStatusDescription = msg;

            OutputHeader("");
        }

        public void Output503()
        {
            this.HttpStatusCode = 503;
            this.HttpStatusDescription = "Failed";

            OutputHeader("");
        }

        /// <summary>
        /// The custom first line replaces the status line, but HttpStatusCode must still be above 0
        /// or OutputHeaderString throws.
        /// </summary>
        public void Output(string firstLine)
        {
            OutputHeader(firstLine);
        }

        /// <summary>
        /// Throws unless a positive status code is set, and defaults an empty description to "OK".
        /// Queued headers are written as "key: value", except Content-Length, which is written last
        /// and is "0" when none was queued. Connection: keep-alive is added only if no Connection
        /// header was queued, and the block is logged before it is returned.
        /// </summary>
        public string OutputHeaderString(String firstLine = "")
        {
            if (this.HttpStatusCode <= 0)
                throw new Exception("Http Status Code Cannot be 0");

            if (String.IsNullOrEmpty(this.HttpStatusDescription))
                this.HttpStatusDescription = "OK";

            bool contentLength = false;
            bool hasConnHeader = false;
            StringBuilder sb = new StringBuilder();
            if (String.IsNullOrEmpty(firstLine))
                sb.StandardAppendLine("HTTP/1.1 " + this.HttpStatusCode + " " + this.HttpStatusDescription);
            else
                sb.StandardAppendLine(firstLine);
            
            String strContentLength = "0";
            if (this._headers.Count > 0)
            {
                foreach (KeyValuePair<string, string> k in this._headers)
                {
                    // Matched regardless of case; if two casings were queued, the one met last in
                    // iteration wins.
                    if (String.Compare(k.Key, "Content-Length", true) == 0)
                    {
                        contentLength = true;
                        strContentLength = k.Value;
                    }
                    else
                    {
                        sb.StandardAppendLine(k.Key + ": " + k.Value);
                    }

                    if (String.Compare(k.Key, "Connection", true) == 0)
                        hasConnHeader = true;
                }
            }

            //remaining headers
            sb.StandardAppendLine("Date: " + Utility.GetGMTDateString(DateTime.Now));
            sb.StandardAppendLine("X-CacheEngine: WellaNo WebDAV Proxy");
            sb.StandardAppendLine("Accept-Ranges: bytes");
            if (!hasConnHeader)
                sb.StandardAppendLine("Connection: keep-alive");

            sb.StandardAppendLine("Server: Microsoft-IIS/10.0");
            sb.StandardAppendLine("Content-Length: " + strContentLength );
            sb.StandardAppendLine("");
            LogUtil.LogInfo(sb.ToString());
            return sb.ToString();
        }
        
        /// <summary>
        /// Goes through Send, so the header is also mirrored into the cache when caching is
        /// enabled.
        /// </summary>
        public void OutputHeader(String firstLine = "")
        {
            string headerStr = this.OutputHeaderString(firstLine);   
            Send(headerStr);
        }
    }
}
