/*
 * Answers WebDAV PROPFIND requests, either from the request cache or by relaying them to the
 * server. Process serves a made-up result for the drive-testing file name and tracks repeated
 * requests per token and agent text, clearing the cached listing when a repeat arrives late
 * enough. Office agents are relayed straight through; other requests use a cached 207 reply when
 * one exists, or call Relay in a loop of up to five attempts. Relay stores 207 replies in the
 * cache as a header followed by a body, the layout Process parses on a cache hit, and on a 401 it
 * clears session IDs and answers through ReturnEmpty. ProcessSystemFile and OutputPropFindResult
 * describe a locally held system file in a single-response multistatus.
 */
using System;
using System.IO;
using System.Linq;
using WebDAVProxyCore.Util;
using TALRORO.Common;
using WebDAVProxyCore.Exceptions;
using TALRORO.Common.Util.LongFile;
using TALRORO.Common.WebDAV;
using System.Threading;
using System.Net.Sockets;
using System.Text;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;

namespace WebDAVProxyCore.Command
{
    public class PROPFIND : CommandBase
    {
        /// <summary>
        /// Set once a reply has gone to the client, either by the normal send in Process or by
        /// Relay's 401 branch. Process reads it to stop retrying after the client was answered and
        /// to send 404 only when no attempt answered.
        /// </summary>
        private bool _responded;

        protected override void Process()
        {
            // agentString joins the User-Agent and Depth header values, so both the refresh key
            // and the Office test depend on them; with no headers it stays empty.
            string agentString = "";
            if (_request.Headers != null && _request.Headers.Count > 0)
            {
                agentString = _request.Headers["User-Agent"];
                agentString += _request.Headers["Depth"];
            }

            // A path ending in the drive-testing file name gets a made-up zero-length file
            // description and returns before the refresh tracking, the cache and the server.
            if (_request.RequestPath.EndsWith(MappedDrives.FilenameForDriveTesting, StringComparison.OrdinalIgnoreCase))
            {
                CustFileInfo fi = new CustFileInfo(true, MappedDrives.FilenameForDriveTesting, (long)0, System.DateTime.Now, System.DateTime.Now, FileAttributes.Normal);
                this.OutputPropFindResult("", fi, FileAttributes.Normal);
                return;
            }

            #region Fake destop refresh request with download

            //if request comes right after download file request, and this propfind request happens in 1500 ms, send in-memory data instead of invoking real request.

            string reqName = "Refresh_Propfind_" + _request.Token + "_" + agentString.GetHashCode().ToString();
            // reqName keys the tracker by token and by the hash of the agent and depth text, so
            // different clients or depths are counted apart.
            Request req = RequestManager.LoadRequest(reqName);


            if (req != null)
            {
                
                // Only a repeat for the same path, compared ignoring case, can clear the cache; a
                // request for any other path resets the counter.
                if (string.Compare(req.Path, _request.RequestPath, true) == 0)
                {
                    int windowsMilliSecond = 1500;
                    int reTimes = 1;//windows only send once
                    var os = System.Environment.OSVersion;
                    var pid = os.Platform;
                    // Unix-platform hosts need three earlier repeats before a clear, other hosts
                    // one; on macOS the time window shrinks to 100 ms.
                    if (pid == PlatformID.Unix)
                    {
                        reTimes = 3;
                        
                    }
                    if (SystemUtil.isMacOS)//isMac send two request, one for groupContainer, one for itself.
                    {
                        windowsMilliSecond = 100;
                    }
                    var lastRequestGap = System.DateTime.Now.Subtract(req.LastRequest);
                    double lastMillisecond = lastRequestGap.TotalMilliseconds;
                    // On Windows: a repeat 2000 ms after req.LastRequest with ReqTimes 0 only
                    // raises ReqTimes to 1. The next repeat more than 1500 ms later finds ReqTimes
                    // 1 >= 1, so the cached listing is cleared, its modify and access times are
                    // set an hour back, and the count starts over. A repeat within the window only
                    // increments.
                    if (lastMillisecond > windowsMilliSecond && req.ReqTimes >= reTimes)
                    {
                        _reqCache.ClearCurrentPropFindCache();
                        _reqCache.SetLastModofiyTime(System.DateTime.Now.AddMinutes(-60).ToUniversalTime());
                        _reqCache.SetLastAccessTime(System.DateTime.Now.AddMinutes(-60));
                        req.ReqTimes = 0;
                    }
                    else
                    {
                        req.ReqTimes++;
                    }
                }
                else
                {
                    req.ReqTimes = 0;
                }


            }
            // The request is logged under reqName and reloaded so its stored path is this
            // request's path for the next comparison.
            RequestManager.LogRequest(reqName);
            req = RequestManager.LoadRequest(reqName);
            if (req != null)
            {
                req.Path = _request.RequestPath;
            }

            #endregion

            LogUtil.LogInfo("path:" + _request.RequestPath + ";");

            // Any agent text containing Office is relayed with RelayRequest(true), skipping the
            // cache lookup and the retry loop below.
            if (agentString.IndexOf("Office", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                RelayRequest(true);
                return;
            }
           
            // A cache hit is parsed as a stored HTTP message (command line, headers, then body),
            // the layout Relay writes for 207 replies.
            CacheFile cache = _reqCache.GetCachedFile();
            if (cache.Status == CacheStatus.Cached)
            {
                LogUtil.LogInfo("--hit cache!--");
                FileStream fs = new FileStream(cache.File.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                BinaryReader br = new BinaryReader(fs);
                try
                {
                WebDAVProxyCore.Http.HttpRequest Req = new WebDAVProxyCore.Http.HttpRequest(br);
                Req.ParseHttpCommand();
                Req.ReadHeader();
                string body = Req.ReadWholeBodyContent();
                int Depth = 0;
                if (_request.Headers.ContainsKey("Depth"))
                {
                    Depth = StringUtil.StrToInt(_request.Headers["Depth"]);
                }
                byte[] themsg = null;
                var xml = body;
                themsg = Encoding.UTF8.GetBytes(xml);
                var len = themsg.Length;

                // An empty cached body falls through to the server relay rather than sending a 207
                // with no content. The client's request body is read before the reply is sent.
                if (!string.IsNullOrEmpty(body))
                {
                    _request.ReadWholeBodyContent();
                    // The header length is the UTF-8 byte count of the body, not its character
                    // count.
                    string response = _response.ConstructPROPResHeader(len, "HTTP/1.1 207 Multi-Status", true);
                    byte[] prefix = Encoding.UTF8.GetBytes(response);
                    _response.Send(prefix, 0, prefix.Length);
                    _response.Send(themsg, 0, themsg.Length);
                    br.Close();
                    fs.Close();
                    return;
                }
                br.Close();
                fs.Close();
                }
                finally
                {
                    // The finally closes the reader and the stream on every exit, including the
                    // early return after sending.
                    br.Close();
                    fs.Close();
                }
            }


            // The request body is buffered once in memory so each attempt can resend it from the
            // start. Without a positive Content-Length it stays null and no body is sent.
            Stream reqBody = null;
            if (_request.ContentLength > 0)
            {
                reqBody = new MemoryStream();
                byte[] reqBuf = new byte[131072];
                while (!WellaNoSystem.Instance.IsShuttingDown)
                {
                    int reqBytesRead = _request.ReadBodyContent(reqBuf, 0, reqBuf.Length);
                    if (reqBytesRead <= 0)
                        break;

                    reqBody.Write(reqBuf, 0, reqBytesRead);
                }
            }
            _responded = false;
            // Up to five attempts. Server and network disconnects wait 2^ti seconds before the
            // next try: 1, 2, 4, 8, then 16 s, so five failed attempts sleep 31 s in total.
            for (int ti = 0; ti < 5; ti++)
            {
                MemoryStream memCache = new MemoryStream();
                try
                {
                    long responseLength = 0L;
                    // statusCode is the server's first response line, so the client gets the
                    // server's status together with the buffered body.
                    string statusCode = Relay(memCache, reqBody);

                    byte[] bodyBuf = new byte[memCache.Length];
                    memCache.Seek(0, SeekOrigin.Begin);
                    memCache.Read(bodyBuf, 0, bodyBuf.Length);

                    int Depth = 0;
                    if (_request.Headers.ContainsKey("Depth"))
                    {
                        Depth = StringUtil.StrToInt(_request.Headers["Depth"]);
                    }
                    responseLength = bodyBuf.Length;
                    string response = _response.ConstructPROPResHeader(responseLength, statusCode, false);
                    byte[] prefix = Encoding.UTF8.GetBytes(response);
                    _response.Send(prefix, 0, prefix.Length);
                    _response.Send(bodyBuf, 0, bodyBuf.Length);
                    _responded = true;
                    break;
                }
                catch (ServerDisconnectException ex)
                {
                    int delay = (int)(Math.Pow(2, ti) * 1000.0);
                    LogUtil.LogError(ex.Message + " " + ex.StackTrace + " delay:" + delay.ToString() + "ms");
                    Thread.Sleep(delay);
                    continue;
                }
                catch (NetworkDisconnectExceptions ex)
                {
                    int delay = (int)(Math.Pow(2, ti) * 1000.0);
                    LogUtil.LogError(ex.Message + " " + ex.StackTrace + " delay:" + delay.ToString() + "ms");
                    Thread.Sleep(delay);
                    continue;
                }
                catch (Exception ex)
                {
                    // Any other error retries at once, unless a reply already went out (such as
                    // Relay's 401 answer), in which case the loop stops so nothing is sent twice.
                    LogUtil.LogError(ex.Message + " " + ex.StackTrace);
                    if (_responded)
                    {
                        break;
                    }
                    continue;
                }
                finally
                {
                    // Each attempt uses a fresh memory buffer, so partial data from a failed
                    // attempt never reaches the next one.
                    if (memCache != null)
                        memCache.Close();
                }
            }
            // 404 is sent only when every attempt ended without a reply.
            if (!_responded)
            {
                _response.Output404();
            }
        }

        /// <summary>
        /// Opens a new server connection per call, sends the PROPFIND header and buffered body,
        /// reads the whole reply into outputStream and returns the server's status line. Send and
        /// header-read failures are rethrown as ServerDisconnectException so Process retries them
        /// with backoff.
        /// </summary>
        string Relay(MemoryStream outputStream, Stream reqBody)
        {
            Util.Relay relay = new Util.Relay();
            relay.ConnectTo();
            try
            {

            

            string requestHeader = _request.ConstructPROPFINDReqHeader(_request);
            try
            {
                relay.SendDataToRemote(requestHeader);
            }
            catch (IOException ioe)
            {
                throw new ServerDisconnectException("Failed to send data to the cloud", ioe);
            }
            
            if (reqBody != null && reqBody.Length > 0)
            {
                // Rewinding is needed because an earlier attempt left the buffered body read to
                // its end.
                reqBody.Seek(0, SeekOrigin.Begin);
                byte[] reqBuf = new byte[131072];
                while (!WellaNoSystem.Instance.IsShuttingDown)
                {
                    int reqBytesRead = reqBody.Read(reqBuf, 0, reqBuf.Length);
                    if (reqBytesRead <= 0)
                        break;

                    try
                    {
                        relay.SendDataToRemote(reqBuf, 0, reqBytesRead);
                    }
                    catch (IOException ioe)
                    {
                        throw new ServerDisconnectException("Failed to send data to the cloud", ioe);
                    }
                }
            }


            byte[] readBuf = null;
            try
            {
                string responseHeader = relay.ReadHeader();
                LogUtil.LogInfo("PROPFIND: Response::\r" + responseHeader);
            }
            catch (Exception ex)
            {
                throw new ServerDisconnectException("PROPFIND: The connectin to the server thas been disconnected!", ex);
            }


            int respStatusCode = relay.GetResponseCode();
            String statusCode = relay.httpParser.httpFirstLine;
            LogUtil.LogInfo("PROPFIND" + relay.httpParser.httpFirstLine);

            // On 401, the global and the per-user session IDs are both cleared and the client gets
            // ReturnEmpty's empty folder. _responded is set before the throw so Process stops with
            // no retry and no 404.
            if (respStatusCode == (int)HttpStatusCode.Unauthorized)
            {
                statusCode = "HTTP/1.1 404 Resource Not Found";
                LogUtil.LogError("Server return 401 in PROFIND!---");                
                WellaNoSystem.Instance.SessionID = null;
                _request.GetConstructDataSet(_request.WindowsSSID).sessionID = null;
                this.ReturnEmpty();
                _responded = true;
                throw new Exception("Your username or password is incorrect.");
            }

            readBuf = new byte[131072];
            long msgLength = 0;
            while (!WellaNoSystem.Instance.IsShuttingDown)
            {
                int numRead;
                try
                {
                    numRead = relay.ReadData(readBuf);
                    if (numRead <= 0)
                        break;
                }
                catch (Exception ex)
                {
                    throw new ServerDisconnectException("PROPFIND: The connectin to the server thas been disconnected!", ex);
                }

                outputStream.Write(readBuf, 0, numRead);
                msgLength += numRead;
            }

            relay.Finish();

            // Only 207 replies are cached, as a header rebuilt with the body length followed by
            // the body. A failure while writing the cache is only logged, and the reply is still
            // returned.
            if (respStatusCode == (int)HttpStatusCode.MultiStatus)
            {
                try
                {
                    _reqCache.CreateCacheFile();
                    string respHeader = relay.httpParser.ConstructPROPResHeader(outputStream.Length, relay.httpParser.httpFirstLine, false);
                    byte[] respHeaderBuf = Encoding.UTF8.GetBytes(respHeader);
                    _reqCache.Write(respHeaderBuf, 0, respHeaderBuf.Length);

                    readBuf = new byte[outputStream.Length];
                    outputStream.Seek(0, SeekOrigin.Begin);
                    outputStream.Read(readBuf, 0, readBuf.Length);
                    _reqCache.Write(readBuf, 0, readBuf.Length);
                    _reqCache.Close();
                }
                catch (Exception ex)
                {

                    LogUtil.LogError(ex.Message + " --- " + ex.StackTrace);
                }
            }

            return statusCode;
            }
            catch
            {
                // Finish is tried before rethrowing, and any failure it raises is swallowed so
                // Process sees the original exception.
                try { relay.Finish(); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Answers with a 207 that describes the request path as an empty collection of length 0,
        /// with both dates set to now. The path is XML-escaped in href and displayname, and
        /// Content-Length is the UTF-8 byte count.
        /// </summary>
        public override bool ReturnEmpty()
        {
            StringBuilder result = new StringBuilder();
            result.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n");
            result.Append("<D:multistatus xmlns:b=\"urn:uuid:c2f41010-65b3-11d1-a29f-00aa00c14882/ \" xmlns:D=\"DAV:\"><D:response>");
            result.Append("<D:href>http://" + _request.CustDomain + "/" + SecurityElement.Escape(_request.RequestPath) + "</D:href>");
            result.Append("<D:propstat><D:status>HTTP/1.1 200 OK</D:status><D:prop><D:getcontentlength>0</D:getcontentlength>");
            result.Append("<D:creationdate b:dt=\"dateTime.rfc1123\">" + Utility.GetUTCDateString(DateTime.Now) + "</D:creationdate><D:displayname>" + SecurityElement.Escape(_request.RequestPath) + "</D:displayname><D:getetag>\"158509090e9bc31:4cfe\"</D:getetag>");
            result.Append("<D:getlastmodified b:dt=\"dateTime.rfc1123\">" + Utility.GetUTCDateString(DateTime.Now) + "</D:getlastmodified><D:resourcetype><D:collection/></D:resourcetype>");
            result.Append("<D:supportedlock/><D:ishidden b:dt=\"boolean\">0</D:ishidden><D:iscollection b:dt=\"boolean\">1</D:iscollection>");
            result.Append("<D:getcontenttype>application/octet-stream</D:getcontenttype></D:prop></D:propstat></D:response></D:multistatus>");

            StringBuilder headerBuf = new StringBuilder();
            headerBuf.StandardAppendLine("HTTP/1.1 207 Multi Status");
            headerBuf.StandardAppendLine("Date:" + Utility.GetGMTDateString(DateTime.Now));
            byte[] resultBuf = Encoding.UTF8.GetBytes(result.ToString());
            headerBuf.StandardAppendLine("Content-Length: " + resultBuf.Length);
            headerBuf.StandardAppendLine("");
            _response.Send(headerBuf.ToString());
            _response.Send(resultBuf, 0, resultBuf.Length);
            return true;
        }

        /// <summary>
        /// Describes the locally stored copy of a system file, or answers 404 when there is none.
        /// The request body is read before replying. The hidden flag comes from the real file's
        /// attributes, while the CustFileInfo is built with Normal.
        /// </summary>
        protected override void ProcessSystemFile()
        {
            string requestBody = _request.ReadWholeBodyContent();

            SysFileCache cache = new SysFileCache(_reqCache);
            FileInfo fi = cache.GetCacheFile();
            #region
            if (fi == null || !fi.Exists)
            {
                _response.Output404();
                return;
            }
            #endregion
            CustFileInfo custFi = new CustFileInfo(true, fi.Name, fi.Length, fi.LastWriteTime, fi.CreationTime, System.IO.FileAttributes.Normal);

            OutputPropFindResult(requestBody, custFi, fi.Attributes);
        }

        /// <summary>
        /// Writes a single-response 207 for a file that is not a collection; it answers 404 when fi
        /// is null or reports that it does not exist.
        /// </summary>
        protected void OutputPropFindResult(string xmlContent, CustFileInfo fi, FileAttributes fileAttributes)
        {
            #region
            if (fi == null || !fi.Exists)
            {
                _response.Output404();
                return;
            }
            #endregion

            StringBuilder result = new StringBuilder();
            result.StandardAppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            result.StandardAppendLine("<a:multistatus xmlns:b=\"urn:uuid:c2f41010-65b3-11d1-a29f-00aa00c14882\"");
            result.StandardAppendLine("xmlns:c=\"xml:\" xmlns:a=\"DAV:\" xmlns:D=\"DAV:\">");
            result.StandardAppendLine("<a:response xmlns:d=\"urn:schemas-microsoft-com:\">");

            // The href path is XML-escaped, while the display name goes into a CDATA section
            // without escaping.
            result.StandardAppendLine("<a:href>http://" + _request.CustDomain + "/" + SecurityElement.Escape(_request.RequestPath) + "</a:href>");

            result.StandardAppendLine("<a:propstat>");
            result.StandardAppendLine("<a:status>HTTP/1.1 200 OK</a:status>");
            result.StandardAppendLine("<a:prop>");
            result.StandardAppendLine("<d:Win32CreationTime>" + Utility.GetGMTDateString(fi.CreationTime) + "</d:Win32CreationTime>");
            result.StandardAppendLine("<d:Win32LastAccessTime>" + Utility.GetGMTDateString(fi.CreationTime) + "</d:Win32LastAccessTime>");
            result.StandardAppendLine("<d:Win32LastModifiedTime>" + Utility.GetGMTDateString(fi.LastModifyTime) + "</d:Win32LastModifiedTime>");
            
            result.StandardAppendLine("<a:getcontentlength b:dt=\"int\">" + fi.Size.ToString() + "</a:getcontentlength>");
            result.StandardAppendLine("<a:creationdate b:dt=\"dateTime.tz\">" + Utility.GetUTCDateString(fi.CreationTime) + "</a:creationdate>");
            result.StandardAppendLine("<a:displayname><![CDATA[" + fi.Name + "]]></a:displayname>");
            result.StandardAppendLine("<a:getetag>637868688520000000</a:getetag>");
            result.StandardAppendLine("<a:getlastmodified b:dt=\"dateTime.rfc1123\">" + Utility.GetUTCDateString(fi.LastModifyTime) + "</a:getlastmodified>");
            result.StandardAppendLine("<a:resourcetype/><a:supportedlock><a:lockentry><a:write/><a:shared/></a:lockentry><a:lockentry><a:write/><a:exclusive/></a:lockentry></a:supportedlock>");
            // ishidden is 1 only when the Hidden bit is set: Hidden|Archive gives 1, and Normal
            // gives 0.
            result.StandardAppendLine("<a:ishidden b:dt=\"boolean\">" + ((fileAttributes & FileAttributes.Hidden) == FileAttributes.Hidden ? 1 : 0) + "</a:ishidden>");
            result.StandardAppendLine("<a:iscollection b:dt=\"boolean\">0</a:iscollection>");
            result.StandardAppendLine("<a:getcontenttype>application/octet-stream</a:getcontenttype>");
            result.StandardAppendLine("</a:prop>");
            result.StandardAppendLine("</a:propstat>");
            result.StandardAppendLine("</a:response>");
            result.StandardAppendLine("</a:multistatus>");

            StringBuilder headerBuf = new StringBuilder();
            headerBuf.StandardAppendLine("HTTP/1.1 207 Multi Status");
            headerBuf.StandardAppendLine("Date:" + Utility.GetGMTDateString(DateTime.Now));
            // Content-Length counts UTF-8 bytes, so a name containing é adds two bytes for that
            // one character.
            byte[] resultBuf = Encoding.UTF8.GetBytes(result.ToString());
            headerBuf.StandardAppendLine("Content-Length: " + resultBuf.Length.ToString());
            headerBuf.StandardAppendLine("Content-Type:xml");
            headerBuf.StandardAppendLine("Connection: keep-alive");
            headerBuf.StandardAppendLine("");

            _response.Send(headerBuf.ToString());
            _response.Send(resultBuf, 0, resultBuf.Length);
        }
    }
}
