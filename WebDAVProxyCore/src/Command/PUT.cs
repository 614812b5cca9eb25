/*
 * Handles a WebDAV PUT by streaming the request body to the remote server in parallel parts.
 * Upload reads the body in 2 MB pieces, GZip-compresses each piece and hands it to a background
 * task that sends it through UploadBlock on its own Relay connection. The number of tasks in
 * flight is capped by a DynaConcurrentConnMgr estimate driven by upload speed. The reading loop
 * and the tasks share stopped, exception and theResponse, and any failure sets stopped so every
 * loop winds down. Process turns the outcome into the client reply, and system files go only to a
 * local cache.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Threading;
using DataContract;
using DataContract.Command;
using TALRORO.Common;

using WebDAVProxyCore.Http;
using WebDAVProxyCore.Util;
using WebDAVProxyCore.Notify;
using WebDAVProxyCore.Exceptions;

namespace WebDAVProxyCore.Command
{
    public class PUT : CommandBase
    {
        protected Progress uploadProgress;
        /// <summary>
        /// Static, so the connection count reached by one successful upload becomes the starting
        /// count of the next PUT; it is updated in Process's finally block.
        /// </summary>
        private static int MaxConcurrentConnNum = 1;
        
        private string uploadID;
        private string sdtmodify;
        
        /// <summary>
        /// Holds the last failure recorded by the reading loop, a block task or Process. The
        /// finally block of Process reads it to build the error message.
        /// </summary>
        private Exception exception;        
        /// <summary>
        /// Set by the stop-transfer handler, by any failure and by an error status. Every loop in
        /// Upload and UploadBlock checks it to wind down.
        /// </summary>
        private bool stopped = false;
        
        /// <summary>
        /// Set once the request body read returns no more bytes. From then on, the wait before
        /// sending a part requires all earlier blocks to finish.
        /// </summary>
        private bool lastBlock = false;
        
        /// <summary>
        /// Static, so it serialises updates to theResponse across all PUT instances, not only the
        /// tasks of this one.
        /// </summary>
        private static readonly object locker = new object();
        private long fileSize;
        /// <summary>
        /// fileSize and contentHeaderLength are recorded in Upload, so the finally block can check
        /// the cache file length against the header plus the body before keeping it.
        /// </summary>
        private long contentHeaderLength;
        private DynaConcurrentConnMgr dynamicConnManager;
        
        public PUT()
        {
        }
        
        /// <summary>
        /// A fresh uploadID keys both the stop-transfer handler and the transfer notifications. A
        /// stop request from the notifier only sets stopped, and Upload and its tasks then wind
        /// down.
        /// </summary>
        protected override void Process()
        {            
            try
            {
                uploadID = Utility.GetGUIDString();

                NotifyManager.Instance.RegisterStopTransferHandler(
                    uploadID,
                    obj => { stopped = true; }
                );

                HttpResponse response = Upload();
                if(response != null)
                {
                    if (response.Headers.ContainsKey("Last-Modified"))
                    {
                        sdtmodify = response.Headers["Last-Modified"];
                    }
                }
                // The ETag is the UTC tick count of the remote Last-Modified time. It stays empty
                // when the server sent no Last-Modified header.
                string ETag = "";
                if (!string.IsNullOrEmpty(sdtmodify))
                {
                    DateTime dtm = StringUtil.StrToDate(sdtmodify);
                    dtm = dtm.ToUniversalTime();
                    ETag = (dtm.Ticks.ToString() ?? "");
                }
                // A remote status above 300 is forwarded by its first line. Otherwise, a stop with
                // no error response gives 503, and success gives 201 for an empty body or 200 for
                // any other. A code of exactly 300 counts as success here.
                if (response != null && response.HttpCode > 300)
                {
                    stopped = true;
                    string error = response.HttpStatusDescription;
                    if (string.IsNullOrEmpty(error))
                    {
                        error = "\rTechnical information:\rRequest path:{0}\rHttp status:{1}\rHttp status description:{2}";
                        error = string.Format(error, _request.RequestPath, response.HttpCode, response.HttpStatusDescription);
                    }
                    
                    exception = new Exception(error);
                    _response.Output(response.httpFirstLine);
                }
                else if (stopped)
                {
                    _response.Output503();
                }
                else
                {
                    if (!string.IsNullOrEmpty(sdtmodify))
                    {
                        _response.AddHeader("Last-Modified", sdtmodify);
                        _response.AddHeader("ETag", ETag);
                    }

                    if (_request.ContentLength == 0)
                    {
                        _response.Output201();
                    }
                    else
                    {
                        _response.Output200();
                    }
                }
            }
            catch (Exception e)
            {
                // The failure is recorded and stopped is set, so the finally block reports it to
                // the progress UI; a 503 is sent before the exception is rethrown.
                exception = e;
                
                stopped = true;

                LogUtil.LogError(e.Message + "  --   " + e.StackTrace);
                _response.Output503();
                throw e;
            }
            finally
            {
                // Failure text is chosen by exception type. Any other exception whose message
                // contains "connection" is shown as a lost server connection. On success, the
                // connection count reached is kept for the next PUT.
                if (exception != null && stopped)
                {
                    string errString = "";
                    
                    if (exception is ClientDisconnectException)
                    {
                        errString = "\rUploading was stopped, read data from Windows Explorer timed-out.";
                    }
                    else if(exception is ServerDisconnectException)
                    {
                        errString = "The connection to WebDAV server was lost.";
                    }
                    else if (exception is NetworkDisconnectExceptions)
                    {
                        errString = exception.Message;
                    }
                    else if(exception.Message.Contains("connection"))
                    {
                        errString = "The connection to WebDAV server was lost.";
                    }
                    else
                    {
                        errString = exception.Message;
                    }
                    
                    errString = string.Format("Failed to upload {0} \r\r{1}", _request.RequestPath, errString);
                    uploadProgress.GetMessage(errString);
                    UpdateProgress(uploadProgress);
                }
                else
                {
                    MaxConcurrentConnNum = dynamicConnManager.GetConcurrentConnsNum();
                }
                // The cache copy is closed and stamped with the remote modify time only when
                // JudgeCacheFileLength accepts the expected length, the header size plus the body
                // size.
                bool canWrite = _reqCache.JudgeCacheFileLength(fileSize + contentHeaderLength);
                if (canWrite)
                {
                    this._reqCache.Close();                    
                    if (!string.IsNullOrEmpty(sdtmodify))
                    {
                        DateTime lastmodify = StringUtil.UTCStringFullToDate(sdtmodify);
                        _reqCache.SetLastModofiyTime(lastmodify);
                    }
                }
                // Runs on every outcome, so the next listing of the parent folder and the next
                // PROPFIND of the file see the new state rather than cached results.
                string parentPath = Utility.GetParentPath(_request.RequestPath);
                this._reqCache.ClearFolderPROPFINDCacheWithDepth1(parentPath);
                this._reqCache.ClearFilePROPFINDCache(_request.RequestPath);
                
                NotifyManager.Instance.UnregisterStopTransferHandler(uploadID);
            }
        }

        private HttpResponse Upload()
        {
            // Starts from the count carried over in the static field. maxConcurrentConn is
            // re-estimated after each part is read.
            dynamicConnManager = new DynaConcurrentConnMgr(MaxConcurrentConnNum);
            int maxConcurrentConn = dynamicConnManager.GetConcurrentConnsNum();
            // Counts the block tasks still in flight. It is only changed and read through
            // Interlocked, because the tasks change it from other threads.
            long usedConn = 0;
            
            long offset = 0;
            
            long filesize = _request.ContentLength;

            TransferItem ti = new TransferItem();
            ti.Action = TransferAction.Upload;
            ti.Status = TransferStatus.InProgress;
            ti.TransferItemID = uploadID;
            ti.ObjSize = filesize;
            ti.ObjPath = _request.RequestPath;
            
            // A zero-length PUT sends no start notification, and UpdateProgress also returns early
            // when the total size is 0.
            if (filesize != 0)
            {
                NotifyManager.Instance.SendAsyncWithSSID(_request.WindowsSSID, ti);
            }

            uploadProgress = new Progress(filesize);
            uploadProgress.UploadFirstBlock(false);
            
            byte[] buffer = new byte[1024 * 128];
           
            // Each part is up to 2 MB before compression. For example, a 5 MB body is sent as
            // parts starting at 0, 2 MB and 4 MB, the last one 1 MB long.
            int filePartSize = 1024 * 1024 * 2;

            HttpResponse theResponse = null;

            if (filesize > 0)
            {
                try
                {
                    // The cache file starts with a synthesized HTTP 200 header holding the body
                    // size, then receives each raw body chunk, so the upload is stored in the form
                    // of a GET response.
                    _reqCache.ClearCacheFile();
                    DateTime now = DateTime.Now;

                    Random rnd = new Random(now.Millisecond);
                    int rand = rnd.Next(0, 100);

                    string cachePath = Utility.GetCachePath(_request.RequestPath);
                    _reqCache.CreateCachefile(rand.ToString());

                    StringBuilder header = new StringBuilder();

                    header.StandardAppendLine("HTTP/1.1 200 Ok");
                    header.StandardAppendLine("Cache-Control:private");
                    header.StandardAppendLine("Last-Modified:" + Utility.GetGMTDateString(DateTime.Now));
                    header.StandardAppendLine("Accept-Ranges:bytes");
                    header.StandardAppendLine("Date:" + Utility.GetGMTDateString(DateTime.Now));
                    header.StandardAppendLine("Content-Length:" + filesize.ToString());
                    header.StandardAppendLine("");

                    byte[] responseHeader = System.Text.Encoding.UTF8.GetBytes(header.ToString());
                    // Stored so the finally block in Process can compare the cache file length
                    // with header plus body.
                    contentHeaderLength = header.Length;
                    fileSize = filesize;
                    _reqCache.Write(responseHeader, 0, header.Length);
                }
                catch (Exception err)
                {
                    // A failure while preparing the cache is only logged, and the upload to the
                    // server goes on.
                    LogUtil.LogError(err.Message + " --- " + err.StackTrace);
                }
            }
            
            while (!stopped)
            {
                // Each part gets its own MemoryStream. The GZipStream is opened with leaveOpen
                // true, so closing it writes out the compressed data but leaves the memory stream
                // open for the task, which disposes it.
                MemoryStream msFileContent = new MemoryStream();

                GZipStream gzipOuputStream = new GZipStream(
                    msFileContent,
                    CompressionMode.Compress,
                    true
                );

                long originalLen = 0;

                //this is for smoothly change the number of concurrent conn, improve the stable
                if (offset + filePartSize >= filesize)
                {
                    SpinWait.SpinUntil(
                        () =>
                        {
                            return
                                Interlocked.Read(ref usedConn) <= 0
                                || stopped;
                        }
                    );
                }

                bool readFailed = false;
                // Fills one part. The read size shrinks to what is left of the 2 MB: at
                // originalLen 2,000,000 only 97,152 bytes remain, which is below the 131,072-byte
                // buffer.
                while (!stopped)
                {
                    try
                    {
                        int blockSize = buffer.Length;
                        if ((filePartSize - originalLen) < buffer.Length)
                        {
                            blockSize = (int)(filePartSize - originalLen);
                        }

                        // The part is full at exactly 2 MB; with full reads that happens after
                        // sixteen 128 KB reads.
                        if (blockSize <= 0)
                            break;

                        // While every allowed connection is busy, reads drop to 128 bytes with a
                        // 50 ms pause, so the client's body is drained slowly instead of being
                        // buffered.
                        if (blockSize > 128 && Interlocked.Read(ref usedConn) >= maxConcurrentConn)
                        {
                            blockSize = 128;
                            Thread.Sleep(50);
                           
                        }
                        
                        int readBytesNum = _request.ReadBodyContent(buffer, 0, blockSize, true);
                        if (readBytesNum <= 0)
                        {
                            lastBlock = true;
                            break;
                        }

                        originalLen += readBytesNum;
                        
                        if(filesize > 0)
                        {
                            // The raw bytes go to the cache file and the compressed bytes go to
                            // the part that is sent.
                            _reqCache.Write(buffer, 0, readBytesNum);
                        }
                    
                        gzipOuputStream.Write(
                            buffer,
                            0,
                            readBytesNum
                        );
                        gzipOuputStream.Flush();
                    }
                    catch (Exception e)
                    {
                        // A failure reading the client's body stops the whole upload. It is
                        // recorded as ClientDisconnectException, which Process turns into the
                        // Windows Explorer timeout message.
                        dynamicConnManager.ReInitialize();
                        stopped = true;
                        LogUtil.LogError(e);
                        exception = new ClientDisconnectException(e.Message);
                        readFailed = true;
                        break;
                    }
                }
                 
                if (readFailed)
                    break;

                // Closing writes the gzip trailer, so the memory stream holds a complete
                // compressed part before it is sent.
                gzipOuputStream.Close();

                // Waits for a free connection slot. Once the body has ended, it waits until no
                // block is in flight at all.
                SpinWait.SpinUntil(
                    () =>
                    {
                        if (lastBlock)
                        {
                            return
                                Interlocked.Read(ref usedConn) <= 0
                                || stopped;
                        }
                        return
                            Interlocked.Read(ref usedConn) < maxConcurrentConn
                            || stopped;
                    }
                );
             
                maxConcurrentConn = dynamicConnManager.EstimateConnsNum(uploadProgress.GetSpeedInDouble());
                // offset2 keeps this part's start offset for the task, because offset moves on
                // before the task may run.
                long offset2 = offset;
                offset += originalLen;

                // Incremented before the task starts, so the next slot check already counts it.
                // The task's finally block decrements it.
                Interlocked.Increment(ref usedConn);
                
                Task taskUploadBlock = Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            HttpResponse response = null;
                            int maxRetryNum = 5;
                            // Only ServerDisconnectException is retried, up to 5 attempts with
                            // waits of 1, 2, 4 and 8 seconds, and the fifth failure is rethrown.
                            // The stream is rewound before each attempt because a failed attempt
                            // has consumed it.
                            for (int retryCount = 0; retryCount < maxRetryNum && !stopped; retryCount++)
                            {                                
                                msFileContent.Seek(0, SeekOrigin.Begin);
                                try
                                {
                                    response = UploadBlock(offset2, filesize, msFileContent.Length, originalLen, msFileContent);

                                    break;
                                }
                                catch (ServerDisconnectException e)
                                {
                                    exception = e;
                                    if (retryCount == maxRetryNum - 1)
                                    {
                                        throw e;
                                    }

                                    LogUtil.LogError(e.Message);

                                    dynamicConnManager.ReInitialize();
                                    Thread.Sleep(StringUtil.StrToInt(Math.Pow(2, retryCount)) * 1000);
                                }
                                catch (Exception err)
                                {
                                    dynamicConnManager.ReInitialize();
                                    exception = err;

                                    LogUtil.LogError(err);

                                    stopped = true;

                                    break;
                                }
                            }

                            // The first error response wins and is never replaced, while a success
                            // replaces only null or another success. With blocks answering 200,
                            // 500 and 200, theResponse ends as the 500.
                            if (response != null)
                            {
                                if (response.HttpCode >= 300)
                                {
                                    lock (locker)
                                    {
                                        if (theResponse == null)
                                        {
                                            theResponse = response;
                                        }
                                    }
                                    stopped = true;
                                }
                                else
                                {
                                    lock (locker)
                                    {
                                        if (theResponse == null || theResponse.HttpCode < 300)
                                        {
                                            theResponse = response;
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception err)
                        {
                            exception = err;

                            LogUtil.LogError(err);

                            stopped = true;
                        }
                        finally
                        {
                            Interlocked.Decrement(ref usedConn);

                            if (msFileContent != null)
                            {
                                msFileContent.Close();
                                msFileContent.Dispose();
                            }
                        }
                    }
                );
                // A fault that escapes the task also stops the upload.
                taskUploadBlock.ContinueWith(
                    ex =>
                    {
                        stopped = true;
                    },
                    TaskContinuationOptions.OnlyOnFaulted
                );

                // The loop ends when the parts read cover the declared size or the body has ended.
                if (offset == filesize || lastBlock)
                {
                    break;
                }
            }

            LogUtil.LogInfo("Upload Speed: " + _request.RequestPath + " :: " + uploadProgress.GetSpeed("") + " status:" + (stopped?"stopped":"not stop"));
            // Waits for every block task, so theResponse, exception and the progress are final
            // before they are returned.
            SpinWait.SpinUntil(() => { return Interlocked.Read(ref usedConn) == 0; });
            LogUtil.LogInfo("Upload Speed:" + uploadProgress.GetSpeed(""));

            if (filesize > 0 && !stopped)
            {
                // On success the progress is pushed to exactly 100%, covering any shortfall from
                // the ratio-scaled counts added in UploadBlock.
                uploadProgress.Increase(uploadProgress.TotalSize - uploadProgress.Done);
                uploadProgress.GetMessage("");
                UpdateProgress(uploadProgress);
            }

            return theResponse;
        }

        /// <summary>
        /// Sends one compressed part on a new Relay connection. It sends the PUT header built from
        /// the offset, total size, compressed length and uploadID, streams the part, reads the
        /// response header and then drains the body. Connection, send and read errors become
        /// ServerDisconnectException, which the caller retries.
        /// </summary>
        private HttpResponse UploadBlock(long offset, long filesize, long uploadBlocksize, long originalLen, Stream inputStream)
        {
            Relay relay = null;
            string remoteResHeader = null;
            long written = 0;
            try
            {
                LogUtil.LogInfo("Before PUT " + _request.RequestPath + " Offset:" + offset.ToString() + " compressed blocksize:" + uploadBlocksize.ToString() + " uncompressed-Blocksize:" + originalLen.ToString() + " filesize:" + filesize.ToString());

                int ctr = 0;
                string reqHeader = "";
                try
                {
                    relay = new Relay();
                    relay.ConnectTo();

                    reqHeader = _request.ConstructPUTReqHeader(offset, filesize, uploadBlocksize, uploadID, _request);
                    relay.SendDataToRemote(reqHeader);
                }
                catch (Exception e)
                {
                    throw new ServerDisconnectException(e.Message);
                }

                byte[] buffer = new byte[1024 * 128];

                // Converts compressed bytes sent into uncompressed bytes for progress. For
                // example, 2 MB compressed to 512 KB gives a ratio of 4, so each 128 KB sent
                // counts as 512 KB.
                double ratio = ((originalLen * 1.0) / uploadBlocksize * 1.0);
                while (!stopped)
                {
                    ctr = inputStream.Read(buffer, 0, buffer.Length);

                    if (ctr <= 0) break;

                    DateTime start = DateTime.Now;

                    try
                    {
                        relay.SendDataToRemote(buffer, 0, ctr);

                        long writeLen = StringUtil.StrToLong(ctr * ratio);
                        written += writeLen;
                        uploadProgress.Increase(writeLen);
                        uploadProgress.GetMessage("");

                        // Progress notifications are limited to one every 500 ms, except when the
                        // total has been reached.
                        bool needUpdate =
                            DateTime.Now.Subtract(uploadProgress.LastSendTime).TotalMilliseconds > 500
                        ;
                        if (uploadProgress.Done == uploadProgress.TotalSize)
                        {
                            needUpdate = true;
                        }
                        if (needUpdate)
                        {
                            uploadProgress.LastSendTime = DateTime.Now;
                            UpdateProgress(uploadProgress);
                        }
                    }
                    catch (Exception e)
                    {
                        TimeSpan ts = DateTime.Now.Subtract(start);
                        LogUtil.LogInfo("Write data to remote exception, cost:" + ts.TotalMilliseconds.ToString() + "ms");
                        LogUtil.LogInfo("Upload file header:\r\n" + reqHeader + "\r\ndata readed:" + inputStream.Position.ToString() + "; data in total:" + inputStream.Length.ToString());
                        throw new ServerDisconnectException(e.Message);
                    }
                }

                DateTime s = DateTime.Now;
                try
                {
                    remoteResHeader = relay.ReadHeader();
                }
                catch (Exception e)
                {
                    TimeSpan ts = DateTime.Now.Subtract(s);
                    LogUtil.LogInfo("Read data from remote exception, cost:" + ts.TotalMilliseconds.ToString() + "ms; uploadID:" + uploadID);
                    LogUtil.LogInfo("data len:" + uploadBlocksize.ToString() + "; sent:" + written.ToString());
                    throw new ServerDisconnectException(e.Message);
                }

                buffer = new byte[1024 * 128];

                // Drains the response body until ReadData returns nothing, discarding the data.
                while (!stopped)
                {
                    try
                    {
                        ctr = relay.ReadData(buffer);
                    }
                    catch (Exception e)
                    {
                        throw new ServerDisconnectException(e.Message);
                    }

                    if (ctr <= 0) break;
                }
            }
            catch (ServerDisconnectException se)
            {
                // Removes the progress counted by this attempt, so a retry does not count the same
                // bytes twice.
                uploadProgress.Decrease(written);
                throw se;
            }
            catch (Exception e)
            {
                uploadProgress.Decrease(written);
                relay.Close();
                throw new Exception("PUT data exception, path:" + _request.RequestPath + "\r\nReq Header:\r\n" + _request.HeaderContent + "\r\nRes Header:\r\n" + remoteResHeader + "\r\n" + e.Message + " \r\n" + e.StackTrace);
            }
            finally
            {
                relay.Finish();
            }
            LogUtil.LogInfo("End PUT " + _request.RequestPath + " Offset:" + offset.ToString() + " compressed blocksize:" + uploadBlocksize.ToString() + " uncompressed-Blocksize:" + originalLen.ToString() + " filesize:" + filesize.ToString());

            if (relay != null)
            {
                HttpResponse response = relay.httpParser;
                // A 401 clears the stored session IDs, so the next request must sign in again,
                // then sends an empty reply and throws. This is not a ServerDisconnectException,
                // so the block task stops the upload without retrying.
                if (response.HttpCode == 401)
                {
                    LogUtil.LogError("Server return 401 in PUT!");
                    WellaNoSystem.Instance.SessionID = null;
                    _request.GetConstructDataSet(_request.WindowsSSID).sessionID = null;
                    ReturnEmpty();
                    throw new Exception("Your username or password is incorrect.");
                }
                else
                {
                    return response;
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Sends the current progress to the notifier. The percentage is Done / TotalSize * 100, so
        /// 1,048,576 of 4,194,304 bytes gives 25.
        /// </summary>
        private void UpdateProgress(Progress progress)
        {
            if (progress.TotalSize == 0)
                return;

            TransferItem ti = new TransferItem();
            ti.Action = TransferAction.Upload;
            ti.Status = TransferStatus.InProgress;
            ti.TransferItemID = uploadID;
            ti.ObjSize = progress.TotalSize;
            ti.ObjDoneSize = progress.Done;
            ti.ObjPath = _request.RequestPath;
            ti.Precentage = StringUtil.StrToDouble(progress.Done * 1.0 / progress.TotalSize) * 100;
            ti.Speed = progress.GetSpeed("");
            ti.Message = progress.Message;
            ti.RemainingTime = progress.GetRemainingTime();
            ti.TransferTime = progress.LastSendTime;

            NotifyManager.Instance.SendAsyncWithSSID(_request.WindowsSSID, ti);
        }

        /// <summary>
        /// Copies the whole body into the local system-file cache without contacting the remote
        /// server, and closes the stream even if a read fails. The reply is 204 when a body length
        /// was declared and 201 otherwise.
        /// </summary>
        protected override void ProcessSystemFile()
        {
            SysFileCache _sysCache = new SysFileCache(this._reqCache);
            Stream sysCacheStream = _sysCache.CreateCache();
            int ctr = 0;
            byte[] buffer = new byte[1024 * 128];
            try
            {
                while ((ctr = _request.ReadBodyContent(buffer, 0, buffer.Length, true)) > 0)
                {
                    sysCacheStream.Write(buffer, 0, ctr);
                }
            }
            finally
            {
                sysCacheStream.Close();
                sysCacheStream.Dispose();
            }

            StringBuilder sb = new StringBuilder();
            if (_request.ContentLength > 0)
            {
                sb.StandardAppendLine("HTTP/1.1 204 No Content");
            }
            else
            {
                sb.StandardAppendLine("HTTP/1.1 201 Created");
            }
            sb.StandardAppendLine("Content-Length: 0");
            sb.StandardAppendLine("Date: " + Utility.GetGMTDateString(DateTime.Now));
            sb.StandardAppendLine("");

            _response.Send(sb.ToString());
        }       
    }
}
