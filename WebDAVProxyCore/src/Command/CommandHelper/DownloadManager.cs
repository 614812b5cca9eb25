/*
 * Serves a GET for a remote file by fetching it from the server over Relay connections and
 * streaming it to the client. The first 32 KB range is fetched first, and its response decides the
 * next step. An error or non-success status is forwarded or raised. On success, a rebuilt header
 * and that first chunk are sent, and the rest of the file is split into blocks. Each block is
 * fetched by its own task into a shared ConcurrentDictionary keyed by offset, and one sequencer
 * task removes the blocks in offset order and sends them. The flags toStop and reqClientClosed
 * plus the shared exception field let any task stop the others; the stored exception is rethrown
 * at the end. The request cache is closed, stamped with Last-Modified, or deleted depending on the
 * outcome. CheckFileModification issues a conditional GET using a last-modified time.
 */
using System;
using System.Diagnostics;
using System.Net;
using WebDAVProxyCore.Exceptions;
using WebDAVProxyCore.Util;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.IO;
using System.IO.Compression;
using System.Threading;
using WebDAVProxyCore.Http;

#nullable disable
namespace WebDAVProxyCore.Command.CommandHelper
{
    public class DownloadManager
    {
        /// <summary>
        /// Stays null while the first range is fetched, so DownloadFileTask reports no progress for
        /// it. Those bytes are counted once the total size is known.
        /// </summary>
        protected Progress downloadProgress = null;
        protected Tuple<System.IO.FileInfo, CacheStatus> cachefile = null;
        /// <summary>
        /// Takes the request cache only after a 200/206 first response. It is reset to null when
        /// cache-file creation fails, so the download continues without caching.
        /// </summary>
        public ReqCache _cache = null;

        private bool reqClientClosed = false;

        /// <summary>
        /// Shared by the caller, the sequencer and every block task. Whatever is stored last is
        /// rethrown by DownloadFileInMultiThread after cleanup.
        /// </summary>
        private Exception exception = null;
        /// <summary>
        /// Once set, the block loop, the sequencer and every DownloadFileTask read loop stop at
        /// their next check.
        /// </summary>
        private bool toStop = false;

        /// <summary>
        /// Static, so the connection count learned by one download seeds the DynaConcurrentConnMgr
        /// of the next, in every instance.
        /// </summary>
        private static int MaxConcurrentConnNum;
        private DynaConcurrentConnMgr dynamicConnManager = null;

        private HttpRequest _request = null;
        private HttpResponse _response = null;
        private ReqCache _reqCache = null;
        private GET _getCommand = null;

        private bool toCacheFileOnly = false;

        /// <summary>
        /// _getCommand receives progress updates and the ReturnEmpty call on a 401 response.
        /// </summary>
        public DownloadManager(HttpRequest _request, HttpResponse _response, ReqCache _reqCache, GET _getCommand, bool _toCacheFile = false)
        {
            this._request = _request;
            this._response = _response;
            this._reqCache = _reqCache;
            this._getCommand = _getCommand;
            this.toCacheFileOnly = _toCacheFile;
        }

        /// <summary>
        /// ReturnTotalSize is set to the file size reported by the first ranged response. It stays
        /// 0 if that request fails before a response exists.
        /// </summary>
        public void DownloadFileInMultiThread(out long ReturnTotalSize)
        {
            dynamicConnManager = new DynaConcurrentConnMgr(MaxConcurrentConnNum);

            bool ret = true;

            // The first request asks for bytes 0 to 32767 inclusive. Its body is buffered in
            // memory because it can only be sent after the header built from that response.
            int cacheSize = 32 * 1024;
            byte[] tempSendData = null;
            Stream retFileStream = new MemoryStream(cacheSize);
            long totalSize = 0;
            ReturnTotalSize = 0;

            HttpResponse realResponse = null;

            DateTime start1 = DateTime.Now;

            try
            {
                ret = DownloadFilePartially(0, cacheSize - 1, retFileStream, out realResponse);
            }
            catch (Exception ex)
            {
                LogUtil.LogError("Catch in DownloadFileInMultiThread / ret = DownloadFilePartially / " + ex.Message + " --- " + ex.StackTrace);
                throw ex;
            }
            if (ret == false)
            {
                _response.Output404();
            }
            else
            {
                // Null when the retry loop ended without a completed request, for example after a
                // stop flag broke it.
                if (realResponse == null)
                {
                    exception = new Exception("No response, please check your network.");
                    throw exception;
                }

                totalSize = realResponse.TotalFileSize;

                string LastModify = "";
                string headerLastModify = "";
                DateTime LastModifyBak;
                long cacheLen;

                // Last-Modified is converted to UTC ticks and passed into the header rebuilt for
                // the client.
                if (realResponse.Headers.TryGetValue("Last-Modified", out headerLastModify))
                {
                    LastModifyBak = StringUtil.StrToDate(headerLastModify).ToUniversalTime();
                    LastModify = LastModifyBak.Ticks.ToString() ?? "";//value (UTC)
                }

                ReturnTotalSize = totalSize;
                // Any status other than 200/206: the raw header and buffered body are forwarded,
                // except for 401, which clears the stored session IDs and answers through
                // ReturnEmpty instead.
                if (realResponse.HttpCode != 200 && realResponse.HttpCode != 206)
                {
                    if (realResponse.HttpCode != 401)
                    {
                        _response.Send(realResponse.HeaderContent);

                        if (retFileStream != null && retFileStream.Length > 0)
                        {
                            tempSendData = new byte[retFileStream.Length];
                            retFileStream.Seek(0, SeekOrigin.Begin);
                            retFileStream.Read(tempSendData, 0, tempSendData.Length);
                            _response.Send(tempSendData, 0, tempSendData.Length);
                        }
                    }
                    else if (realResponse.HttpCode == 401)
                    {
                        LogUtil.LogError("Server return 401 in GET!");

                        TALRORO.Common.WellaNoSystem.Instance.SessionID = null;
                        _request.GetConstructDataSet(_request.WindowsSSID).sessionID = null;

                        _getCommand.ReturnEmpty();

                    }

                    // On a 304 for an expired cache entry, the cached file's last access time is
                    // refreshed. A failure to set it is ignored.
                    if (realResponse.HttpCode == 304 && cachefile.Item2 == CacheStatus.Expired)
                    {
                        LogUtil.LogInfo("Server return: 304 Not Modified, Send cache file to client... --hit cache--");
                        try
                        {
                            cachefile.Item1.LastAccessTime = DateTime.Now;
                        }
                        catch
                        { }
                    }
                    retFileStream.Close();
                    retFileStream.Dispose();
                    retFileStream = null;
                    // For 400 and above, any cache is deleted and an exception is raised. When the
                    // server gave no status description, a text with the request path and status
                    // code is built. The {{0}} escapes survive interpolation as {0} placeholders
                    // for string.Format.
                    if (realResponse.HttpCode >= (int)HttpStatusCode.BadRequest)
                    {
                        if (_cache != null)
                        {
                            _cache.Delete();
                        }
                        
                        string exceptionDescription = realResponse.HttpStatusDescription;

                        if (String.IsNullOrEmpty(exceptionDescription))
                        {
                            exceptionDescription = $"\rTechnical information:\rRequest path:{{0}}\rHttp status:{{1}}\rHttp status description:{{2}}";
                            exceptionDescription
                                = string.Format(exceptionDescription,
                                _request.RequestPath, realResponse.HttpCode, realResponse.HttpStatusDescription);
                        }
                        exception = new Exception(exceptionDescription);
                    }
                    // The connection count is saved before every early return so the next download
                    // starts from it.
                    MaxConcurrentConnNum = dynamicConnManager.GetConcurrentConnsNum();
                    if (exception != null)
                    {
                        throw exception;
                    }
                    return;
                }

                try
                {
                    _cache = _reqCache;
                    _cache.CreateCacheFile();
                }
                catch (Exception ex)
                {
                    LogUtil.LogError("Catch in DownloadFileInMultiThread / _cache.CreateCacheFile() / " + ex.Message + " --- " + ex.StackTrace);
                    _cache = null;
                }

                if (_cache != null)
                {
                    try
                    {
                        _response.EnableCache(_cache);

                    }
                    catch (Exception ex)
                    {
                        LogUtil.LogInfo(ex.Message + " " + ex.StackTrace);
                        throw ex;
                    }
                }

                // The first chunk counts toward progress, capped at totalSize for files smaller
                // than 32 KB.
                downloadProgress = new Progress(totalSize);
                downloadProgress.UploadFirstBlock(true);

                if (totalSize <= retFileStream.Length)
                {
                    downloadProgress.Increase(totalSize);
                }
                else
                {
                    downloadProgress.Increase(retFileStream.Length);
                }

                // The header sent to the client is rebuilt with the full size, so the client sees
                // one complete response even though the server answered a range.
                string tempStr = realResponse.ConstructDFReqHeader(totalSize, false, LastModify);

                tempSendData = System.Text.Encoding.UTF8.GetBytes(tempStr);
                _response.Send(tempSendData, 0, tempSendData.Length);

                tempSendData = new byte[retFileStream.Length];
                retFileStream.Seek(0, SeekOrigin.Begin);
                retFileStream.Read(tempSendData, 0, tempSendData.Length);
                _response.Send(tempSendData, 0, tempSendData.Length);

                cacheLen = retFileStream.Length;

                retFileStream.Close();
                retFileStream.Dispose();

                // The whole file arrived in the first range, so only a final progress update is
                // sent.
                if (totalSize <= cacheLen)
                {
                    downloadProgress.GetMessage("");
                    _getCommand.UpdateProgress(downloadProgress);
                }
                else
                {
                    // Block size grows with the file size. Example: a 3 MB file falls in the
                    // under-4 MB case and gets 1 MB blocks. The thread counts set here are
                    // replaced by the manager's count right after.
                    int BlockSize = 2 * 1024 * 1024;//default 2M
                    int concurrentThreads = 4;


                    if (totalSize < 1 * 1024 * 1024)//1 MB
                    {
                        BlockSize = 256 * 1024;//256K
                        concurrentThreads = 2;
                    }
                    else if (totalSize < 2 * 1024 * 1024)
                    {
                        BlockSize = 512 * 1024;//512K
                        concurrentThreads = 4;

                    }
                    else if (totalSize < 4 * 1024 * 1024)
                    {
                        BlockSize = 1 * 1024 * 1024;//1M
                        concurrentThreads = 4;

                    }
                    else if (totalSize < 8 * 1024 * 1024)
                    {
                        BlockSize = 2 * 1024 * 1024;//2M
                        concurrentThreads = 4;

                    }
                    else
                    {
                        BlockSize = 4 * 1024 * 1024;//4M
                        concurrentThreads =  4;
                    }
                    concurrentThreads = dynamicConnManager.GetConcurrentConnsNum();

                    // Example: totalSize 3,000,000, cacheLen 32,768 and BlockSize 1,048,576 give
                    // 2,967,232 / 1,048,576 = 2, plus 1, so 3 blocks. The third block is trimmed
                    // to 870,080 bytes.
                    int ToRecvBlockCountTotal = (int)((totalSize-cacheLen) / BlockSize) + 1;
                    long iStartPos = cacheLen;
                    long iEndPos = iStartPos;

                    // Use a ConcurrentDictionary of  byte arrays to queue up the downloaded data for each thread.
                    ConcurrentDictionary<long, byte[]> dictCache = new ConcurrentDictionary<long, byte[]>();
                    long cacheCount = 0;

                    
                    ManualResetEvent mreFinishLock = new ManualResetEvent(false);
                    // The sequencer expects each dictionary entry keyed by the absolute offset
                    // where its bytes begin. It advances sendPos by each block's length.
                    long sendPos = iStartPos;

                    // Start a Task for a sequencer thread that will pick up data from the cache and send to client in proper block order (sequential)
                    Task.Factory.StartNew(() =>
                    {
                        // 300,000 ms is 5 minutes without a new block. elapsedTime is reset after
                        // each block sent, so the limit applies to the gap between blocks, not to
                        // the whole download.
                        int waitTime = 1000 * 300;
                        int elapsedTime = 0;
                        while (!TALRORO.Common.WellaNoSystem.Instance.IsShuttingDown)
                        {
                            byte[] dataBlock = null;
                            if (toStop)
                            {
                                break;
                            }
                            // Read the next expected block from the cache
                            try
                            {
                                if (!dictCache.TryRemove(sendPos, out dataBlock))
                                {
                                    // A timeout or a closed client connection sets both stop
                                    // flags. Block downloads then end at their next check, and
                                    // only a timeout records an exception.
                                    if (elapsedTime > waitTime //if timeout
                                        || !_response.IsConnected)//if client has closed the connection
                                    {
                                        if (exception == null && elapsedTime > waitTime)
                                        {
                                            exception = new TimeoutException("Downloading timed out");
                                        }
                                        reqClientClosed = true;
                                        toStop = true;
                                        break;
                                    }
                                    Thread.Sleep(50);
                                    elapsedTime += 50;
                                    continue;
                                }
                            }
                            catch (Exception ex)
                            {
                                LogUtil.LogError(ex);
                            }

                            long sendPosTemp = sendPos + dataBlock.Length;
                            try
                            {
                                int sentPos = 0;
                                while (!TALRORO.Common.WellaNoSystem.Instance.IsShuttingDown)
                                {
                                    // While the next block has not arrived, the current block goes
                                    // out in 64-byte slices with a 10 ms pause between them. Once
                                    // the next block is in the dictionary, or this block ends the
                                    // file, the remainder goes in one call.
                                    int sendLength = 64;
                                    if (dictCache.ContainsKey(sendPosTemp) || sendPos + dataBlock.Length == totalSize)
                                    {
                                        sendLength = dataBlock.Length - sentPos;
                                    }

                                    if (dataBlock.Length - sentPos < sendLength)
                                    {
                                        sendLength = dataBlock.Length - sentPos;
                                    }
                                    
                                    _response.Send(dataBlock, sentPos, sendLength);
                                    sentPos += sendLength;
                                    if (sentPos == dataBlock.Length)
                                    {
                                        break;
                                    }

                                    Thread.Sleep(10);
                                }
                            }
                            catch (Exception)
                            {
                                // A failed send is treated as the client stopping the download.
                                // Connection tuning is reset and everything stops.
                                exception = new ClientDisconnectException("Windows Explorer has stopped the downloading");
                                toStop = true;
                                dynamicConnManager.ReInitialize();
                                break;
                            }

                            elapsedTime = 0;
                            sendPos += dataBlock.Length;
                            dataBlock = null;

                            if (sendPos == totalSize || toStop)
                                break;
                        }
                        // Signals the producer loop, which waits on this event before clearing the
                        // dictionary and finishing.
                        mreFinishLock.Set();
                    });

                    if (toStop)
                    {
                        if (exception != null)
                            throw exception;
                        else
                            throw new Exception("Downloading failed");
                    }


                    for (int i = 0; i <= ToRecvBlockCountTotal && !toStop; i++)
                    {
                        long _startPos = iEndPos;
                        if (_startPos >= totalSize)
                            break;
                        int _blockSize = BlockSize;
                        if (totalSize - _startPos < BlockSize)
                        {
                            _blockSize = (int)(totalSize - _startPos);
                        }

                        iEndPos = _startPos + _blockSize;

                        long startPos = _startPos;
                        long endPos = iEndPos - 1;
                        
                        // Back-pressure: a new block starts only while it is less than BlockSize ×
                        // (threads + 1) × 4 bytes ahead of what has been sent. Example: 1 MB
                        // blocks with 4 threads allow 20 MB ahead. A stop request ends the wait at
                        // once.
                        SpinWait.SpinUntil(() => {
                            if (startPos >= sendPos + BlockSize * (concurrentThreads + 1) * 4 //if local memory resources are sufficient (4x expected connections)
                                && !toStop) {
                                return false;
                            }
                            return true;
                        });
                        // cacheCount counts block tasks in flight. It is decremented in finally,
                        // so failed tasks are released too.
                        Interlocked.Increment(ref cacheCount);

                        Task task = Task.Factory.StartNew(() =>
                        {
                            try
                            {
                                // Download the block and put it into the cache

                                Stream outputStream = new CustomDFStream(startPos, endPos, dictCache);
                                HttpResponse httpResponse;

                                DownloadFilePartially(startPos, endPos, outputStream, out httpResponse);

                                outputStream.Close();
                                outputStream.Dispose();

                            }
                            catch (Exception ex)
                            {
                                // The first failing block stores its exception and stops all other
                                // blocks and the sequencer.
                                exception = ex;
                                toStop = true;
                                LogUtil.LogError("Catch in DownloadFileInMultiThread / Task.Factory.StartNew / " + ex.Message + " --- " + ex.StackTrace);
                            }
                            finally
                            {
                                //remove it from the cache count
                                Interlocked.Decrement(ref cacheCount);
                            }
                        });


                        // The allowed number of parallel blocks is re-estimated from the current
                        // download speed. The loop then waits until fewer tasks than that are
                        // running.
                        concurrentThreads = dynamicConnManager.EstimateConnsNum(downloadProgress.GetSpeedInDouble());

                        LogUtil.LogInfo("Threads=" + concurrentThreads.ToString() + "; speed=" + downloadProgress.GetSpeedInDouble().ToString() + "B/s");

                        SpinWait.SpinUntil(() => {
                            if (Interlocked.Read(ref cacheCount) >= concurrentThreads) {
                                return false;
                            }
                            return true;
                        });

                        if (toStop)
                        {
                            break;
                        }
                    }

                    //wait for the sender thread to finish
                    mreFinishLock.WaitOne();

                    dictCache.Clear();
                }
            }

            // The cache is closed in every case. It is deleted after a stop or failure, and
            // otherwise stamped with the server's Last-Modified time and the current access time.
            if (_cache != null)
            {
                _cache.Close();
            }

            if (ret == false || toStop)
            {
                if (_cache != null)
                {
                    _cache.Delete();
                }
            }
            else if (realResponse != null && _cache != null
                && realResponse.Headers.ContainsKey("Last-Modified"))
            {
                string modifydate = realResponse.Headers["Last-Modified"];
                if (!String.IsNullOrEmpty(modifydate))
                {
                    DateTime lastModifyTime = StringUtil.UTCStringFullToDate(modifydate);
                    _cache.SetLastModofiyTime(lastModifyTime);
                    _cache.SetLastAccessTime(DateTime.Now);
                }
            }
            // On macOS, a zero-byte download is not kept in the cache.
            if (SystemUtil.isMacOS && totalSize == 0 && _cache != null)
            {
                //if download a zero byte file - and it's for mac system, it's possible it's a sericedouble file for mac
                _cache.Delete();
            }

            _cache = null;

            // Saved for the next download before any stored exception is rethrown.
            MaxConcurrentConnNum = dynamicConnManager.GetConcurrentConnsNum();

            if (exception != null)
            {
                throw exception;
            }
        }
        /// <summary>
        /// return:
        /// true - success
        /// throws the last exception when all retries fail
        /// </summary>
        protected bool DownloadFilePartially(long start, long end, Stream outputStream, out HttpResponse httpResponse)
        {
            // Each attempt resumes at start plus the bytes already in outputStream. Example: range
            // 0 to 32767 fails after 10,000 bytes, so the next attempt asks for 10,000 to 32767. A
            // Length past end means the range is complete.
            httpResponse = null;
            int RetryTimes = 15;

            outputStream.Seek(0, System.IO.SeekOrigin.Begin);

            for (int i = 0; i < RetryTimes; i++)
            {
                if (reqClientClosed || toStop)
                    break;

                string message = "";
                try
                {
                    if (start + outputStream.Length > end)
                        break;
                    if (DownloadFileTask(start + outputStream.Length, end, outputStream, out httpResponse))
                    {
                        break;
                    }
                }
                catch (System.IO.IOException ex)
                {
                    // IOException and ServerDisconnectException are retried after i seconds (0, 1,
                    // 2, … up to 13 s). The 15th failure is rethrown. Any other exception is
                    // rethrown at once.
                    if (i == RetryTimes - 1)//if this was the last retry, just throw out the last exception
                        throw ex;
                    else
                    {
                        int milliseconds = i * 1000;
                        message = "IOException: " + ex.Message + "; tried times:" + i.ToString() + "; toDelay=" + milliseconds.ToString() + "ms " + "\r" + ex.StackTrace;

                        Thread.Sleep(milliseconds);
                    }
                }
                catch (ServerDisconnectException ex)
                {
                    if (i == RetryTimes - 1)//if this was the last retry, just throw out the last exception
                        throw ex;

                    int milliseconds = i * 1000;
                    message = "ServerDisconnectException: " + ex.Message + "; tried times:" + i.ToString() + "; toDelay=" + milliseconds.ToString() + "ms" + "\r" + ex.StackTrace;

                    dynamicConnManager.ReInitialize();
                    Thread.Sleep(milliseconds);
                }
                catch (ClientDisconnectException ex)
                {
                    message = "ClientDisconnectException: " + ex.Message + "; tried times:" + i.ToString() + "" + "\r" + ex.StackTrace;
                    
                    throw ex;
                }
                catch (Exception ex)
                {
                    message = "Exception: " + ex.Message + "; tried times:" + i.ToString() + "\r" + ex.StackTrace;

                    throw ex;
                }
                finally
                {
                    if (!String.IsNullOrEmpty(message))
                        LogUtil.LogError(message);
                }
            }

            // Returns true whether the range completed or a stop flag ended the loop early, so
            // callers must also check toStop and the response.
            return true;
        }
        /// <summary>
        /// true - success
        /// exception - fail
        /// </summary>
        private bool DownloadFileTask(long start, long end, Stream outputStream, out HttpResponse httpResponse)
        {
            // Performs one ranged GET over a new Relay and streams the body into outputStream.
            // Server-side failures are wrapped as ServerDisconnectException, which the caller
            // retries. A failed write becomes ClientDisconnectException, which is not retried.
            Relay relay = null;
            string headerResponse = null;

            long sendSize = 0;
            int statusCode = 0;

            try
            {
                int bytesRead = 0;
                relay = new Relay();

                Stopwatch sw = new Stopwatch();
                sw.Start();

                try
                {
                    relay.ConnectTo();

                }
                catch (System.IO.IOException ex)
                {
                    LogUtil.LogError(String.Format("Catch in DownloadFileTask/relay.ConnectTo() {0} ----- {1} \r file: {2}", ex.Message, ex.StackTrace, _request.RequestPath));
                    throw new ServerDisconnectException("The connection to the server thas been disconnected!");
                }
                sw.Stop();
                if (sw.ElapsedMilliseconds > 300)
                {
                    LogUtil.LogInfo("Connect to remote server spends " + sw.ElapsedMilliseconds.ToString() + "ms");
                }
                // isFirstPart is passed to ConstructRangeReqHeader so the request for offset 0 can
                // differ from later block requests.
                bool isFirstPart = (start == 0);

                string _rangeReqHeader = _request.ConstructRangeReqHeader(start, end, isFirstPart, _request);

                try
                {
                    relay.SendDataToRemote(_rangeReqHeader);
                }
                catch (Exception ex)
                {
                    LogUtil.LogError(String.Format("Catch in DownloadFileTask/relay.SendDataToRemote {0} ----- {1}", ex.Message, ex.StackTrace));
                    throw new ServerDisconnectException("The connection to WebDAV server was lost.", ex);
                }
                LogUtil.LogInfo("Get " + _request.RequestPath + " Range:" + start + "-" + end);

                byte[] buffer = null;

                //read header
                try
                {

                    headerResponse = relay.ReadHeader();

                    LogUtil.LogInfo("Response::\r" + headerResponse);
                }
                catch (Exception ex)
                {

                    LogUtil.LogError(String.Format("Catch in DownloadFileTask/relay.ReadHeader {0} ----- {1} \rHttpResponse: {2} \r file: {3}", ex.Message, ex.StackTrace,
                        relay.httpParser.httpFirstLine,
                        _request.RequestPath));
                    throw new ServerDisconnectException("The connection to WebDAV server was lost.", ex);
                }

                statusCode = relay.GetResponseCode();

                //read content
                buffer = new byte[32 * 1024];

                // Reads 32 KB at a time until the server ends the body or either stop flag is set.
                while (!reqClientClosed && !toStop)
                {
                    try
                    {
                        bytesRead = relay.ReadData(buffer);
                        if (bytesRead <= 0)
                            break;
                    }
                    catch (Exception ex)
                    {
                        LogUtil.LogError(String.Format("Catch in DownloadFileTask/relay.ReadData {0} ----- {1} \rHttpResponse: {2} \r file: {3}", ex.Message, ex.StackTrace,
                            relay.httpParser.httpFirstLine,
                            _request.RequestPath));
                        throw new ServerDisconnectException("The connection to WebDAV server was lost.", ex);
                    }

                    try
                    {
                        outputStream.Write(buffer, 0, bytesRead);

                        sendSize += bytesRead;
                    }
                    catch (IOException ex)
                    {
                        LogUtil.LogError(String.Format("Catch in DownloadFileTask/outputStream.Write {0} ----- {1} \r file: {2}", ex.Message, ex.StackTrace, _request.RequestPath));

                        throw new ClientDisconnectException("The connection to the client thas been disconnected!");
                    }

                    if (downloadProgress != null && toStop == false)
                    {
                        downloadProgress.Increase(bytesRead);
                        downloadProgress.GetMessage("");

                        // Progress goes to the client at most every 500 ms, plus once when Done
                        // reaches TotalSize, so the final state is always reported.
                        bool updateStream = DateTime.Now.Subtract(downloadProgress.LastSendTime).TotalMilliseconds > 500;

                        if (downloadProgress.Done >= downloadProgress.TotalSize)
                            updateStream = true;

                        if (updateStream)
                        {
                            downloadProgress.LastSendTime = DateTime.Now;
                            _getCommand.UpdateProgress(downloadProgress);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // The relay is closed on any failure before rethrowing. Finish runs in every case.
                relay.Close();
                throw ex;
            }
            finally
            {
                relay.Finish();
            }

            httpResponse = relay.httpParser;

            // A 401 clears both stored session IDs and throws a plain Exception, which
            // DownloadFilePartially rethrows without retrying.
            if (httpResponse.HttpCode == 401)
            {
                LogUtil.LogError("Server return 401 in GET!");

                TALRORO.Common.WellaNoSystem.Instance.SessionID = null;
                _request.GetConstructDataSet(_request.WindowsSSID).sessionID = null;

                _getCommand.ReturnEmpty();

                throw new Exception("Your username or password is incorrect.");
            }

            return true;
        }

        /// <summary>
        /// Returns the helper's result: true for a 304, or for a 200/206 whose Last-Modified equals
        /// the given time. Server and I/O failures are retried up to 5 times with i-second delays,
        /// and the last one is rethrown. ClientDisconnectException is retried without delay. It
        /// returns false if all 5 attempts end that way.
        /// </summary>
        public bool CheckFileModification(DateTime lastModifyTimeUtc, out HttpResponse httpResponse)
        {
            httpResponse = null;
            int CheckTimes = 5;

            for (int i = 0; i < CheckTimes; i++)
            {
                bool isModified;
                try
                {
                    isModified = DownloadFileToCheckModification(lastModifyTimeUtc, out httpResponse);
                }
                catch (System.IO.IOException ex)
                {
                    if (i == CheckTimes - 1)//if this was the last retry, just throw out the last exception
                        throw ex;

                    Thread.Sleep(i * 1000);
                    continue;
                }
                catch (ServerDisconnectException ex)
                {
                    if (i == CheckTimes - 1)//if this was the last retry, just throw out the last exception
                        throw ex;

                    Thread.Sleep(i * 1000);
                    continue;
                }
                catch (ClientDisconnectException)
                {
                    continue;
                }
                catch (Exception) 
                {
                    throw;
                }
                return isModified;
            }
            return false;
        }

        /// <summary>
        /// httpResponse is only filled on a 304. A 401 clears the session IDs and throws. Any other
        /// status returns false after closing the relay.
        /// </summary>
        private bool DownloadFileToCheckModification(DateTime lastModifyTimeUtc, out HttpResponse httpResponse)
        {
            Relay relay = null;
            String HeaderResponse = null;
            int statusCode = 0;
            httpResponse = null;

            try
            {
                relay = new Relay();

                relay.ConnectTo();

                string _DFReqHeader = _request.ConstructDFReqHeaderWithModifyTime(lastModifyTimeUtc, _request);
                try
                {
                    relay.SendDataToRemote(_DFReqHeader);
                }
                catch
                {
                    throw new ServerDisconnectException("The connection to WebDAV server was lost.");
                }

                LogUtil.LogInfo("Get " + _request.RequestPath + " lastmodifytime:" + lastModifyTimeUtc.ToString());

                //read header
                try
                {

                    HeaderResponse = relay.ReadHeader();
                }
                catch
                {
                    throw new ServerDisconnectException("The connection to WebDAV server was lost.");
                }

                statusCode = relay.GetResponseCode();

                string remoteLastModify = "";

                if (relay.httpParser.Headers.ContainsKey("Last-Modified"))
                    remoteLastModify = relay.httpParser.Headers["Last-Modified"];


                if (statusCode == 200 || statusCode == 206) //OK
                {
                    relay.Close();
            
                    if (!String.IsNullOrEmpty(remoteLastModify))
                    {
                        //"Fri, 10 Mar 2017 10:11:12 GMT"
                        DateTime lastModfiyTime = StringUtil.UTCStringFullToDate(remoteLastModify);

                        // The given UTC time is converted to local time before comparing with the
                        // parsed header value, so both must describe the same instant to the
                        // second.
                        if (lastModifyTimeUtc.ToLocalTime() == lastModfiyTime)
                        {
                            return true;
                        }
                    }

                    return false;
                }
                else if (statusCode == 304)
                {
                    httpResponse = relay.httpParser;

                    return true;
                }
                else if (statusCode == 401)
                {
                    LogUtil.LogError("Server return 401 in GET!");

                    TALRORO.Common.WellaNoSystem.Instance.SessionID = null;
                    _request.GetConstructDataSet(_request.WindowsSSID).sessionID = null;

                    _getCommand.ReturnEmpty();

                    throw new Exception("Your username or password is incorrect.");
                }
                else
                {
                    relay.Close();
                    return false;
                }
            }
            catch (Exception ex)
            {
                // The failure is also kept in the shared exception field, which
                // DownloadFileInMultiThread rethrows at its end if it is still set.
                exception = ex;
                relay.Close();
                throw ex;
            }
            finally
            {
                relay.Finish();
            }
        }
    }
}
