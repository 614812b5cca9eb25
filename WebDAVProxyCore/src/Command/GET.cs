/*
 * Serves a GET for one path, either from the local cache or by downloading it from the WebDAV
 * server, and reports each transfer to the client as a progress item keyed by a fresh download ID.
 * Process registers a stop handler under that ID and runs startProcess. On failure it turns the
 * exception into a readable message and sends a final progress update, then unregisters the
 * handler. startProcess revalidates a cached copy against the server when the file was last
 * accessed 30 or more seconds ago, then answers with a byte range, a 304 or the full cached data.
 * On a miss, range requests are relayed, and on macOS a background full download also fills the
 * cache; other requests go through DownloadManager's multithreaded download.
 */
using DataContract.Command;
using TALRORO.Common;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using WebDAVProxyCore.Command.CommandHelper;
using WebDAVProxyCore.Exceptions;
using WebDAVProxyCore.Http;
using WebDAVProxyCore.Notify;
using WebDAVProxyCore.Util;

namespace WebDAVProxyCore.Command
{
    public class GET : CommandBase
    {
        /// <summary>
        /// Identifies this transfer both for the stop-transfer handler and in every TransferItem
        /// sent by UpdateProgress; set at the start of Process.
        /// </summary>
        private String downloadID;
        protected Progress downloadProgress;
        /// <summary>
        /// Set when a download fails; the finally block in Process reports a failure only when this
        /// is non-null.
        /// </summary>
        private Exception exception = null;
        /// <summary>
        /// Stays -1 until a size is known, either from DownloadFileInMultiThread or from the cached
        /// file length; the failure path uses it to build a progress item when none exists.
        /// </summary>
        private long totalSize = -1;
        private bool reqClientClosed;
        /// <summary>
        /// Set to true by the stop-transfer handler registered in Process.
        /// </summary>
        private bool toStop = false;
        /// <summary>
        /// Passed to Progress.GetSpeed: "cache" marks data served from the local cache, an empty
        /// string a server download.
        /// </summary>
        private String Cached;
        public GET()     : base() {
        }

        /// <summary>
        /// Every exception is rethrown after reporting, so the caller still sees the failure.
        /// </summary>
        protected override void Process()
        {
            // A new ID per request, so concurrent downloads of the same path get separate progress
            // entries and stop handlers.
            downloadID = Utility.GetGUIDString();

            // The handler only sets toStop; it stays registered until the finally block below
            // removes it.
            NotifyManager.Instance.RegisterStopTransferHandler(downloadID, (item)=>{ toStop = true; });

            try { 
                startProcess();
            }
            catch (ClientDisconnectException ex)
            {
                // This handler leaves exception unchanged, so a disconnect raised while serving
                // from cache produces no failure report.
                throw ex;
            }
            catch (Exception ex) {
                this.exception = ex;
                throw ex;
            }
            finally {
                if (this.exception != null)
                {
                    string message = "";
                    // Disconnect exceptions keep their own text; other messages containing
                    // "connection" or "file" are replaced by fixed wording, and the rest pass
                    // through unchanged.
                    if (this.exception is ServerDisconnectException || this.exception is ClientDisconnectException || this.exception is NetworkDisconnectExceptions)
                        message = this.exception.Message;
                    else if (this.exception.Message.Contains("connection"))
                        message = "The connection to WebDAV server was lost.";
                    else if (this.exception.Message.Contains("file"))
                        message = "The cloud file does not exist.";
                    else
                        message = this.exception.Message;

                    // For a request path /docs/a.txt whose exception says "file not found", the
                    // client sees "Failed to download /docs/a.txt", two carriage returns, then
                    // "The cloud file does not exist."
                    message = string.Format("Failed to download {0} \r\r{1}", _request.RequestPath, message);
                    // When the failure came before any progress object existed, one is built from
                    // totalSize and increased by the same amount, which is -1 if no size was ever
                    // learned.
                    if (downloadProgress == null )
                    {
                        downloadProgress = new Progress(totalSize);
                        downloadProgress.Increase(totalSize);
                    }
                    
                    downloadProgress.GetMessage(message);          
                    this.UpdateProgress(downloadProgress);
                }
                // Runs on every exit, so the stop handler never outlives the request.
                NotifyManager.Instance.UnregisterStopTransferHandler(downloadID);
            }
        }

        /// <summary>
        /// Picks the answer: from cache, by relay, or by a full download. A failed download deletes
        /// its partial cache entry and rethrows.
        /// </summary>
        protected void startProcess()
        {
            CacheFile cachefile = _reqCache.GetCachedFile();
            string imsStr = "If-Modified-Since";
            string inmStr = "If-None-Match";
            string ifrStr = "If-Range";
            bool modified = false;
            // beg and end stay -1 unless the Range header parses; a beg of 0 or more selects the
            // partial-content path.
            Int64 beg = -1;
            Int64 end = -1;

            DownloadManager downloadmgr = new DownloadManager(_request, _response, _reqCache, this, false);

            if (cachefile.Status == CacheStatus.Cached)
            {
                /////////////////////////////////////////////////////////////////////
                //
                // hit cache!
                //
                /////////////////////////////////////////////////////////////////////
                LogUtil.LogInfo("--hit cache--" + cachefile.File.FullName);

                // A cached copy whose file was accessed less than 30 seconds ago is served without
                // asking the server; an older one is revalidated against this last-modified time.
                // For example, a file last accessed 45 seconds ago triggers a server check.
                DateTime lastmodifytime = cachefile.LastModifyTimeUtc;
                DateTime clientLastTime = DateTime.MinValue;

                /////////////////////////////////////////////////////////////////////
                //
                // no need compare the time, if in 30 seconds
                //
                /////////////////////////////////////////////////////////////////////
                if (DateTime.Now.Subtract(cachefile.File.LastAccessTime).TotalSeconds >= 30)
                {
                    LogUtil.LogInfo("--hit cache--" + cachefile.File.FullName + "  to check modification: " + cachefile.LastModifyTimeUtc.ToString());

                    HttpResponse response = null;
                    // A false result means the server copy changed; modified then skips the cache
                    // block and control falls through to the miss handling below.
                    if (!downloadmgr.CheckFileModification(lastmodifytime, out response))
                    {
                        LogUtil.LogInfo("--lose cache!--" + cachefile.File.FullName + "  to check modification: " + cachefile.LastModifyTimeUtc.ToString() + "; server modified.");
                        modified = true;
                    }
                    else
                    {
                        LogUtil.LogInfo("--hit cache--" + cachefile.File.FullName + "  last modification: " + cachefile.LastModifyTimeUtc.ToString() + "; server no change.");
                    }
                }
                else
                {
                    LogUtil.LogInfo("--hit cache--" + cachefile.File.FullName + "; return directly.");
                }

                // Both the recently accessed case and the server-unchanged case land here, and the
                // cache's access time is reset to now through _reqCache.
                if (!modified)
                {
                    /////////////////////////////////////////////////////////////////////
                    //
                    // if not modified
                    //
                    /////////////////////////////////////////////////////////////////////
                    _reqCache.SetLastAccessTime(DateTime.Now);

                    // Only the first header present among If-Modified-Since, If-Range and
                    // If-None-Match sets clientLastTime; with none of them it stays
                    // DateTime.MinValue.
                    string clientModifyStr = "";
                    if (_request.Headers.ContainsKey(imsStr))
                    {
                        clientModifyStr = imsStr;
                        clientLastTime = StringUtil.UTCStringFullToDate(_request.Headers[clientModifyStr]).ToUniversalTime();
                    }
                    else if (_request.Headers.ContainsKey(ifrStr))
                    {
                        clientModifyStr = ifrStr;
                        clientLastTime = StringUtil.UTCStringFullToDate(_request.Headers[clientModifyStr]).ToUniversalTime();
                    }
                    else if (_request.Headers.ContainsKey(inmStr))
                    {
                        clientModifyStr = inmStr;
                        string sserverModifyTime = _request.Headers[clientModifyStr];
                        // If-None-Match is not parsed as an HTTP date: its value is read as a long
                        // and used as DateTime ticks.
                        DateTime time = new DateTime(Util.StringUtil.StrToLong(sserverModifyTime));
                        clientLastTime = time;
                    }

                    // A parsable Range header takes priority over every conditional header, so the
                    // range is served from cache even when the client's copy is current.
                    this.GetRequestRange(out beg, out end);
                    if(beg>=0)
                    {
                        SendCacheByRange(cachefile.File.FullName, cachefile.LastModifyTimeUtc, beg, end);
                        LogUtil.LogInfo("--hit cache--" + cachefile.File.FullName + "; return partial content; range: " + beg.ToString()+"-"+end.ToString());

                    }
                    else if (Utility.CompareWith(clientLastTime, lastmodifytime))
                    {
                        // Reached when CompareWith returns true for the client's time and the
                        // cache's; the 304 carries the cache timestamp converted to local time.
                        _response.Output304(lastmodifytime.ToLocalTime());
                        LogUtil.LogInfo("--hit cache--" + cachefile.File.FullName + "; return 304.");
                    }
                    else
                    {
                        // A client disconnect while sending is swallowed with no progress update.
                        try
                        {
                            LogUtil.LogInfo("--hit cache--" + cachefile.File.FullName + "; return cached data.");
                            // Progress is reported once, already complete, after the whole file
                            // has been sent.
                            _response.SendCachedFileData(cachefile.File);
                            Progress progress = new Progress(cachefile.File.Length);
                            this.totalSize = cachefile.File.Length;
                            this.Cached = "cache";
                            progress.Increase(cachefile.File.Length);
                            progress.GetMessage("");
                            this.UpdateProgress(progress);
                        }
                        catch (ClientDisconnectException ex)
                        {

                        }
                        catch (Exception ex)
                        {
                            // Any other send failure deletes the cached file so a later request
                            // downloads it again; the error is logged, not rethrown, so no failure
                            // report reaches the client.
                            string filepath = cachefile.File.FullName;
                            Utility.DeleteFile(filepath);
                            LogUtil.LogError("Cache err: " + ex.Message + "---" + ex.StackTrace);

                        }
                    }

                    // Every cache hit that was not invalidated ends here, so the code below runs
                    // only on a miss or a server-side change.
                    return;
                }
            }

            // Failed to get cache file

            string rangeHeader = "Range";
            // A missing Range header is treated as an empty string, which selects the
            // full-download path.
            string rangeStr = _request.Headers.ContainsKey(rangeHeader) ? _request.Headers[rangeHeader] : "";

            // Outside macOS, a range request on a cache miss is only relayed to the server.
            if (!string.IsNullOrEmpty(rangeStr))
            {
                //
                // range request
                //

                if (!SystemUtil.isMacOS)
                {
                    RelayRequest(false);
                    return;
                }

                // A .part file next to the cache path that was written within the last 2 minutes
                // suppresses a new background download; an older one is deleted first. For
                // example, a .part last written 3 minutes ago is removed and a fresh download
                // starts.
                string cachefilepath = _reqCache.GetCacheFilePathByCommand();
                string temppath = cachefilepath + ".part";

                FileInfo finfo = new FileInfo(temppath);
                bool tempexists = finfo.Exists;
                if (finfo.Exists)
                {
                    //check it's still cached
                    if (finfo.LastWriteTime < DateTime.Now.AddMinutes(-2))
                    {
                        Utility.DeleteFile(temppath);
                        tempexists = false;
                    }
                }

                if (!tempexists)
                {
                    // The full download runs in the background while the range itself is relayed
                    // at once. Its response goes to an EmptyStream, which discards every byte, so
                    // the download only fills the cache. The task reassigns this method's
                    // downloadmgr, cachefile and totalSize, and swallows every exception.
                    Task.Factory.StartNew(() =>
                    {
                        Stopwatch sw = new Stopwatch();
                        sw.Start();

                        EmptyStream emptystream = new EmptyStream();
                        BinaryWriter outputstream = new BinaryWriter(emptystream);
                        HttpResponse outputresp = new HttpResponse(outputstream);
                        try
                        {
                            downloadmgr = new DownloadManager(_request, outputresp, _reqCache, this, true);
                            downloadmgr.DownloadFileInMultiThread(out totalSize);

                            sw.Stop();

                            // The cache is read again only to log whether the download left a
                            // complete cached file.
                            cachefile = _reqCache.GetCachedFile();
                            if (cachefile.File != null && cachefile.File.Exists)
                            {
                                LogUtil.LogInfo("Range Request: " + _request.RequestPath + "; downloaded entire file costs=" + sw.ElapsedMilliseconds + "ms; file cached:" + (cachefile.File.Exists ? "true" : "false"));
                            }
                            else
                            {
                                LogUtil.LogInfo("Range Request: " + _request.RequestPath + "; Failed to downloaded entire file; costs=" + sw.ElapsedMilliseconds + "ms; file cached: false");
                            }
                        }
                        catch (ClientDisconnectException exClient)
                        {
                        }
                        catch (CacheFileCreationException exCache)
                        {
                        }
                        catch (Exception ex)
                        {
                        }
                    });
                }

                // The client is answered by relay whether or not a background download was
                // started.
                RelayRequest(false);
                return;
            }

            try
            {
                // Marks this as a server download for the speed calculation.
                this.Cached = "";
                downloadmgr.DownloadFileInMultiThread(out totalSize);
            }
            catch (Exception ex)
            {
                LogUtil.LogError("Error in DownloadFileInMultiThread " + ex.Message + "----" + ex.StackTrace);
                this.exception = ex;
                // On failure the partial cache entry is deleted and cleared before rethrowing.
                if (downloadmgr._cache != null)
                {
                    downloadmgr._cache.Delete();
                    downloadmgr._cache = null;
                }
                throw ex;
            }
            finally
            {
                if (downloadmgr._cache != null && this.exception != null)
                    downloadmgr._cache.Close();
                // The reference is cleared on every exit, so DownloadManager's cache is not
                // touched again after this call.
                downloadmgr._cache = null;
            }
        }

        /// <summary>
        /// Reads only a Range header of the form bytes=start-end. For "bytes=100-199" it yields 100
        /// and 199. A suffix form such as "bytes=-500" does not match and leaves both at -1. With
        /// "bytes=100-" the end group is empty, the end stays -1, and SendCacheByRange reads a
        /// negative end as running to the last byte.
        /// </summary>
        private void GetRequestRange(out Int64 startRange, out Int64 endRange)
        {
            string clientModifyStr = "Range";
            startRange = -1;
            endRange = -1;

            if (_request.Headers.ContainsKey(clientModifyStr))
            {
                string range = _request.Headers[clientModifyStr];

                //"bytes=123-2222"
                Regex regItem = new Regex(@"bytes=([\d]+)-([\d]*)");
                Match str = regItem.Match(range);
                if (str.Success)
                {
                    startRange = StringUtil.StrToLong(str.Groups[1].Value);
                    endRange = StringUtil.StrToLong(str.Groups[2].Value, -1);

                }
            }

        }

        /// <summary>
        /// The cache file holds a stored HTTP response header followed by the body. The header is
        /// parsed first for Content-Type, and the stream position after it marks the body start;
        /// range offsets count from there.
        /// </summary>
        private void SendCacheByRange(string cachepath, DateTime lastModifyTimeUtc, Int64 startRange, Int64 endRange)
        {
            using (FileStream cachestream = new FileStream(cachepath, FileMode.Open, FileAccess.Read, FileShare.Read, 262144))
            {
                BinaryReader cachereader = new BinaryReader(cachestream);
                HttpResponse cacheresp = new HttpResponse(cachereader);
                cacheresp.ParseHttpCommand();
                cacheresp.ReadHeader();

                string contentTypeStr = "Content-Type";
                string contenttype = "";
                if (cacheresp.Headers.ContainsKey(contentTypeStr))
                {
                    contenttype = cacheresp.Headers[contentTypeStr];
                }

                // The body length is the file length minus the header bytes just consumed.
                Int64 contentlenght = cachestream.Length-cachestream.Position;

                // A negative end means "to the end": with a 1000-byte body, bytes=200- becomes
                // 200-999.
                if(endRange<0)
                {
                    endRange = contentlenght - 1;
                }

                string outboundHeader = _response.ConstructDFRes206Header(startRange, endRange, contentlenght, lastModifyTimeUtc, contenttype);


                try
                {
                    _response.Send(outboundHeader);
                }
                catch (Exception)
                {
                    // Any send failure is treated as the client having gone away.
                    throw new ClientDisconnectException("Client disconnected");
                }

                // Skips past the stored header, then on to the start of the range.
                cachestream.Seek(cachestream.Position + startRange, SeekOrigin.Begin);

                Int64 current = 0;
                // remaining holds the body offset of the next byte to send, not a count of bytes
                // left; the loop stops once it passes endRange.
                Int64 remaining = startRange;

                byte[] buffer = new byte[262144];
                while (true)
                {
                    // Reads at most one buffer per pass. For range 200-999 the first pass asks for
                    // 800 bytes. A zero-byte read ends the loop before the range is complete.
                    int required = (int)Math.Min((endRange-remaining)+1, (Int64)buffer.Length);
                    if (required > buffer.Length)
                        required = buffer.Length;

                    if (required <= 0)
                        break;

                    int retriedCount = cachestream.Read(buffer, 0, required);

                    if (retriedCount <= 0)
                    {
                        break;
                    }

                    try
                    {
                        _response.Send(buffer, 0, retriedCount);
                    }
                    catch (Exception)
                    {
                        throw new ClientDisconnectException("Client disconnected");
                    }

                    remaining += retriedCount;
                    // current counts the bytes actually sent, which the log compares with the
                    // requested size.
                    current += retriedCount;
                }

                LogUtil.LogInfo("--hit cache--" + cachepath + "; return partial content; range: " + startRange.ToString() + "-" + endRange.ToString() + "; required=" + (endRange - startRange+1).ToString() + "; returned=" + current.ToString());

            }

        }

        /// <summary>
        /// Deletes every file directly inside a fixed folder and leaves its subfolders;
        /// Directory.GetFiles throws if the folder does not exist.
        /// </summary>
        public void ClearExplorerCache()
        {
            string windowsCacheDirPath = @"C:\Windows\ServiceProfiles\LocalService\AppData\Local\Temp\TfsStore\Tfs_DAV";

            string[] filePaths = Directory.GetFiles(windowsCacheDirPath);
            foreach (string item in filePaths)
            {
                File.Delete(item);
            }
        }

        /// <summary>
        /// System files are served from SysFileCache with a hand-built 200 header. A missing file
        /// gives 404; otherwise Content-Length and Last-Modified come from the file and the body is
        /// sent in 128 KiB chunks. Range and conditional headers are not considered.
        /// </summary>
        protected override void ProcessSystemFile()
        {
            SysFileCache sysCache = new SysFileCache(_reqCache);
            FileInfo cacheFile = sysCache.GetCacheFile();
            if (cacheFile == null || !cacheFile.Exists)
            {
                _response.Output404();
                return;
            }

            StringBuilder buffer = new StringBuilder();
            buffer.StandardAppendLine("HTTP/1.1 200 OK");
            buffer.StandardAppendLine("Content-Length: " + cacheFile.Length);
            buffer.StandardAppendLine("Last-Modified: " + Utility.GetGMTDateString(cacheFile.LastWriteTime));
            buffer.StandardAppendLine("Date: " + Utility.GetGMTDateString(DateTime.Now));
            buffer.StandardAppendLine("");
            _response.Send(buffer.ToString());

            using (FileStream fs = new FileStream(cacheFile.FullName, FileMode.Open, FileAccess.Read))
            {
                byte[] buf = new byte[131072];
                int read = 0;
                while ((read = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    _response.Send(buf, 0, read);
                }
            }
        }

        /// <summary>
        /// Builds a Running download item from the progress and sends it to the client session
        /// identified by WindowsSSID.
        /// </summary>
        public void UpdateProgress(Progress progress)
        {
            TransferItem transferItem = new TransferItem();
            transferItem.Action = TransferAction.Download;
            transferItem.Status = (int)TransferStatus.Running;
            transferItem.TransferItemID = downloadID;
            transferItem.ObjSize = progress.TotalSize;
            transferItem.ObjDoneSize = progress.Done;
            transferItem.ObjPath = _request.RequestPath;
            // Done divided by TotalSize times 100, so 250 of 1000 bytes gives 25; a TotalSize of 0
            // reports 100.
            transferItem.Precentage = progress.TotalSize != 0 ? StringUtil.StrToDouble((progress.Done * 1.0 / progress.TotalSize)) * 100 : 100;
            transferItem.Speed = progress.GetSpeed(this.Cached);
            transferItem.Message = progress.Message;
            transferItem.RemainingTime = progress.GetRemainingTime();
            transferItem.TransferTime = progress.LastSendTime;
            NotifyManager.Instance.SendAsyncWithSSID(_request.WindowsSSID, transferItem);
        }

    }
}
