/*
 * Uploads the first file of a list in blocks, using two loops that work together. A reader task,
 * started by prepareUploadData, cuts the file into blocks and gzips content that can be
 * compressed. It puts each block on a shared queue and pauses while four blocks are waiting.
 * startUpload runs on a thread-pool thread, takes blocks off that queue and sends each one through
 * UploadBlock, which retries a failed block every two seconds for up to five minutes. Both loops
 * share the stopped and finishedReading flags, the linked cancellation token and a countdown event
 * that Stop waits on. The smallest offset not yet confirmed becomes uploadedPos, where the next
 * Start resumes reading; Restart resets it to zero.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    public class APIUploadPartOfFile : APIBase<long>, ITransfer
    {
        #region fields
        protected string parentPath;
        protected Action<ProgressInfo> progressAction;
        protected List<UploadFileInfo> uploadFiles;
        protected bool overwrite;
        private bool stopped = false;
        private bool finishedReading = false;
        /// <summary>
        /// Blocks ready to send, each a one-element list holding a copy of the file info with its
        /// own MemoryStream, Offset and UncompressedContentLength. The reader task fills it and
        /// startUpload drains it.
        /// </summary>
        private ConcurrentQueue<List<UploadFileInfo>> uploadBlockQueue = new ConcurrentQueue<List<UploadFileInfo>>();
        /// <summary>
        /// Number of blocks handed to UploadBlock whose end action has not yet run. It changes
        /// through Interlocked, except where Stop resets it, and the waits in startUpload keep it
        /// at or below maxThreadCount.
        /// </summary>
        private int uploadThdCount = 0;
        private int maxThreadCount = 4;
        internal CancellationToken mReqCancellation { get { return cancellationSource.Token; } }
        /// <summary>
        /// Byte offset in the source file up to which every block has been confirmed.
        /// prepareUploadData starts reading here and startUpload starts its progress here.
        /// </summary>
        private long uploadedPos = 0;
        private ProgressInfo newProInfo = null;
        private bool isUploadThreadActive = false;
        private bool isPrepareThreadActive = false;
        private CancellationTokenSource cancellationSource;
        #endregion fields

        #region private member
        /// <summary>
        /// Expects four signals: one when the reader loop and one when the upload loop first
        /// becomes active, and one when each of them ends. A count of zero therefore means both
        /// loops have started and finished, which is how Stop tells a finished upload from a
        /// running one.
        /// </summary>
        private CountdownEvent mCountdEvt = new CountdownEvent(4);

        /// <summary>
        /// Collects the messages of exceptions raised in the reader task; Start clears it.
        /// </summary>
        private string errMsg = String.Empty;

        #endregion
        public APIUploadPartOfFile(string parentpath, List<UploadFileInfo> files, Action<ProgressInfo> funcProgress, bool isOverwrite,CancellationToken reqCancellation)
        {
            parentPath = parentpath;
            uploadFiles = files;
            progressAction = funcProgress;
            overwrite = isOverwrite;
            // Linked, so cancelling the caller's token also cancels mReqCancellation, until Start
            // replaces this source.
            cancellationSource = CancellationTokenSource.CreateLinkedTokenSource(reqCancellation);
            // Only the first entry of files is uploaded; an empty list makes this index throw.
            var fileInfo = uploadFiles[0];
            newProInfo = new ProgressInfo(fileInfo.FileStreamReader.Length) { CurrObjName = fileInfo.FileName };
        }

        public override void SendRequestToServer()
        {
            
            // Returns at once; the queued work item sets up the reader and then runs the upload
            // loop on the pool thread.
            ThreadPool.QueueUserWorkItem((obj) =>
            {
                var fileInfo = uploadFiles[0];
                // A nonzero percentage means an earlier run already reported progress, so the
                // progress object is rebuilt for the full length before startUpload sets DoneSize
                // to uploadedPos.
                if (newProInfo != null && newProInfo.Precent > 0)
                {
                    newProInfo = new ProgressInfo(fileInfo.FileStreamReader.Length) { CurrObjName = fileInfo.FileName };

                    foreach (var item in uploadBlockQueue)
                    {
                        if (item[0].FilePath == fileInfo.FilePath && item[0].Offset > 0)
                        {
                            List<UploadFileInfo> outPut;
                            uploadBlockQueue.TryDequeue(out outPut);
                            finishedReading = false;
                        }
                    }
                }
                // prepareUploadData only starts the reader task, so startUpload may begin before
                // the first block is ready; its loop sleeps 100 ms while the queue is empty.
                prepareUploadData(fileInfo);
                startUpload(fileInfo);
            });
        }

        private void startUpload(UploadFileInfo uploadFile)
        {
            // Progress resumes from the last confirmed position, not from zero.
            newProInfo.DoneSize = uploadedPos;
            DateTime dtLastProgressRefreshTime = DateTime.MinValue;
            // Passed to every block upload. It adds each chunk's DoneThisTime to the shared
            // newProInfo, and throws OperationCanceledException once cancellation has been
            // requested.
            Action<ProgressInfo> fileUploadProgress = (proInfo) =>
            {
                //only to remind user the process in time
                if (progressAction != null)
                {
                    mReqCancellation.ThrowIfCancellationRequested();
                    newProInfo.IncreaseDoneSize(proInfo.DoneThisTime);
                    newProInfo.DoneThisTime = proInfo.DoneThisTime;
                    dtLastProgressRefreshTime = DateTime.Now;
                    progressAction(newProInfo);
                }
            };

            // Result handed to ActionCallback at the end; the lock inside fileUploadEndAction
            // replaces it as blocks finish.
            FuncResult<long> fRet = new FuncResult<long>();
            // True until the first block has been sent. That block is then waited for on its own,
            // so no other block is in flight while it uploads.
            var iTrailBlockOfTheFile = true;
            //记录当已传到Queue的Block但未上传完毕的上传位置，用于确保记录的最新位置为最小的位置(确保上传进度、断点上传的数据准确性)
            var uploadPosQueue = new List<long>();
            var objListUpdateLocker = new object();
            try
            {
                while (!stopped)
                {
                    // Signals the countdown once per run, the first time the loop is entered.
                    if (!isUploadThreadActive)
                    {
                        isUploadThreadActive = true;
                        mCountdEvt.Signal();
                    }
                    mReqCancellation.ThrowIfCancellationRequested();
                    List<UploadFileInfo> outP = null;
                    uploadBlockQueue.TryDequeue(out outP);
                    // An empty queue means either the reader has finished or the next block is not
                    // ready yet.
                    if (outP == null)
                    {
                        if (finishedReading)
                        {
                            break;
                        }
                        else
                        {
                            Thread.Sleep(100);
                            continue;
                        }
                    }

                    var uploadPart = outP[0];
                    uploadPart.MagicCode = uploadFile.MagicCode;
                    // The block that ends the file is held until every other block has ended, so
                    // it is the last one sent; a stop during this wait leaves the loop.
                    if (uploadPart.Offset + uploadPart.UncompressedContentLength == uploadFile.FileStreamReader.Length)
                    {
                        SpinWait.SpinUntil(() => uploadThdCount == 0 || stopped);
                        if (stopped)
                        {
                            break;
                        }
                    }
                    // Counted before sending, so the waits below and the last-block wait see this
                    // block as in flight.
                    Interlocked.Increment(ref uploadThdCount);

                    lock (objListUpdateLocker)
                    {
                        uploadPosQueue.Add(uploadPart.Offset);
                    }

                     LogUtil.LogInfo($"\r{uploadFiles[0].FileName} --- startUpload --- {DateTime.Now} --- uploadPart.Offset {uploadPart.Offset}, " +
                    $"uploadPart.UncompressedContentLength={uploadPart.UncompressedContentLength} " +
                    $"uploadPart.FileStreamReader.Length={uploadPart.FileStreamReader.Length} " +
                    $"--- uploadPosQueue.count={uploadPosQueue.Count}\r");

                    // Runs once per block after UploadBlock has finished its attempts. It frees
                    // the block's stream, may advance uploadedPos, lowers the in-flight count and
                    // merges the block's status into fRet.
                    Action<FuncResult<long>> fileUploadEndAction = (fRetUpload) =>
                    {
                        var gotException = false;
                        try
                        {
                            if (uploadPart.FileStreamReader == null)
                            {
                                return;
                            }
                            // The stream holds the bytes as sent, so with compression this is the
                            // compressed length.
                            var uploadBlockSize = uploadPart.FileStreamReader.Length;
                            //clear the fileStream to save memory
                            uploadPart.FileStreamReader.Dispose();
                            uploadPart.FileStreamReader = null;
                            if (fRetUpload.Result)
                            {
                                // uploadedPos advances only when no block with a smaller offset is
                                // still in flight. Example: blocks at 32768 and 2129920 are in
                                // flight and the later one finishes first, so uploadedPos stays
                                // put. When 32768 then finishes, uploadedPos becomes 32768 plus
                                // its length, and a resume re-sends the later block instead of
                                // leaving a gap.
                                var minBlock = true;
                                lock (objListUpdateLocker)
                                {
                                    uploadPosQueue.Remove(uploadPart.Offset);
                                    foreach (var pos in uploadPosQueue)
                                    {
                                        if (uploadPart.Offset > pos)
                                        {
                                            minBlock = false;
                                            break;
                                        }
                                    }
                                    if (minBlock)
                                    {
                                        uploadedPos = uploadPart.Offset + uploadPart.UncompressedContentLength;
                                    }
                                }
                                LogUtil.LogInfo($"Upload Block; minBlock={minBlock} --- " +
                                    $"uploadedPos={uploadedPos}, " +
                                    $"uploadPart.Offset={uploadPart.Offset} " +
                                    $"blockLen={uploadBlockSize}");
                            }
                            // Decremented before the status checks so the waits in startUpload can
                            // move on. gotException is then set so the catch below does not
                            // decrement a second time.
                            Interlocked.Decrement(ref uploadThdCount);
                            gotException = true;

                            mReqCancellation.ThrowIfCancellationRequested();

                            // Any status other than 0 and 24 stops the whole upload after this
                            // block.
                            if (fRetUpload.status != 0 && fRetUpload.status != 24)
                            {
                                stopped = true;
                                LogUtil.LogError("Error when upload file " + uploadPart.FileName + "; status code=" + fRetUpload.status + "; offset=" + uploadPart.Offset + "; error=" + fRetUpload.Description + "; upload will be stopped");
                            }

                            // Once a status 24 result is stored in fRet it is kept. Otherwise each
                            // finished block's result overwrites the one before, so fRet ends as
                            // the last block's result.
                            lock (fileUploadProgress)
                            {
                                if (fRetUpload.status == 24)
                                {
                                    stopped = true;
                                    fRet = fRetUpload;
                                }
                                if (fRet != null && fRet.status != 24)
                                {
                                    fRet = fRetUpload;
                                }
                            }

                            if (stopped)
                            {
                                return;
                            }
                            LogUtil.LogInfo("Upload Block; Offset=" + uploadPart.Offset + "; block size=" + uploadBlockSize + "; total Len=" + uploadPart.Filesize + "; uploadThdCount=" + uploadThdCount);
                        }
                        catch (Exception ex)
                        {
                            LogUtil.LogError(ex);

                            if (!gotException)
                            {
                                Interlocked.Decrement(ref uploadThdCount);
                            }
                        }
                    };

                    // Attempts are numbered from 1, and the five-minute retry limit is measured
                    // from this moment.
                    UploadBlock(outP, fileUploadProgress, fileUploadEndAction, 1, DateTime.Now);

                    /*wait until the concurrent number fell below the max number*/
                    if (iTrailBlockOfTheFile)
                    {
                        // For the first block: wait until it has ended before any other block is
                        // sent.
                        SpinWait.SpinUntil(() =>
                        {
                            mReqCancellation.ThrowIfCancellationRequested();
                            return (uploadThdCount == 0) || stopped;
                        });
                        iTrailBlockOfTheFile = false;
                    }
                    else
                    {
                        // For later blocks: wait for a free slot, so at most maxThreadCount (four)
                        // blocks are in flight.
                        SpinWait.SpinUntil(() =>
                        {
                            mReqCancellation.ThrowIfCancellationRequested();
                            return (uploadThdCount < maxThreadCount) || stopped;
                        });
                    }

                    //Already finished reading the file in reader thread, and has not left block in queue, that means the file was uploaded successful
                    if (finishedReading && uploadBlockQueue.Count == 0)
                    {
                        break;
                    }
                }

                LogUtil.LogInfo($"startUpload --- uploadThdCount {uploadThdCount} before SpinWait\r");
                // Every in-flight block must end before the result is reported; blocks still
                // queued after a stop are closed without being sent.
                SpinWait.SpinUntil(() =>
                {
                    mReqCancellation.ThrowIfCancellationRequested();
                    return uploadThdCount == 0;
                });
                List<UploadFileInfo> queuedBlock = null;
                while (uploadBlockQueue.TryDequeue(out queuedBlock))
                {
                    if (queuedBlock[0].FileStreamReader != null)
                    {
                        queuedBlock[0].FileStreamReader.Close();
                    }
                }
            }
            catch (OperationCanceledException ex)
            {
                stopped = true;
                LogUtil.LogError($"{uploadFile.FileName} startUpload  OperationCanceledException ---> cancelled\r{ex.Message}\r{ex.StackTrace}");
            }
            catch (Exception e)
            {
                stopped = true;
                LogUtil.LogError($"{uploadFile.FileName} startUpload Exception ---> cancelled\r{e.Message}\r{e.StackTrace}");
            }
            finally
            {
                LogUtil.LogInfo($"uploadPosQueue.Count --- {uploadPosQueue.Count}");
            }

            // Exit signal for the upload loop, guarded because Stop may already have signalled on
            // its behalf.
            if (mCountdEvt.CurrentCount > 0)
            {
                mCountdEvt.Signal();
            }

            //Notify the ViewModel
            if (ActionCallback != null)
            {
                // A cancellation here is only logged; the callback below is still invoked.
                try
                {
                    mReqCancellation.ThrowIfCancellationRequested();
                }
                catch (OperationCanceledException ex)
                {
                    LogUtil.LogInfo(ex.Message + " --- " + ex.StackTrace);
                }
                if (fRet == null)
                {
                    fRet = new FuncResult<long>();
                    fRet.Result = true;
                }
                // A read or compress error in the reader task fails the upload, whatever the
                // last block's result.
                if (errMsg.Length > 0)
                {
                    fRet = new FuncResult<long>();
                    fRet.Description = errMsg;
                }
                ActionCallback(fRet);
            }
        }

        private void prepareUploadData(UploadFileInfo uploadFile)
        {
            long uploadBlockSize;
            // Reading resumes at uploadedPos, captured before the task starts.
            var pos = uploadedPos;
            // Only files over 32 KiB that IsCompressable accepts are gzipped, and each block then
            // becomes a separate gzip stream.
            var compress = APIFileHelper.IsCompressable(uploadFile.FileName) && uploadFile.Filesize > 32 * 1024/*不需要压缩的小档*/;
            // Reader task; it runs alongside startUpload and feeds uploadBlockQueue.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    uploadFile.FileStreamReader.Seek(pos, SeekOrigin.Begin);
                    while (!stopped)
                    {
                        //Start upload until first block prepared.
                        if (!isPrepareThreadActive)
                        {
                            isPrepareThreadActive = true;
                            mCountdEvt.Signal();
                        }
                        mReqCancellation.ThrowIfCancellationRequested();

                        // Target size is measured in bytes written to the MemoryStream: 32 KiB for
                        // the block at offset 0, 2 MiB (2097152) for every other block. Example: a
                        // 5242880-byte file sent uncompressed yields blocks of 32768, 2097152,
                        // 2097152 and 1015808 bytes.
                        if (pos == 0)
                            uploadBlockSize = 32 * 1024; // first package only 32K (Server not allowd to resume the first package , if package not yet be built will throw error: header locked by another process )
                        else
                            uploadBlockSize = 1 * 1024 * 1024 * 2;    //用于例如服务器中DB断开时重试用的BufferSize

                        Stream stream = new MemoryStream();
                        Stream uploadContent = stream;
                        if (compress)
                        {
                            // leaveOpen is true, so disposing the GZipStream after the read loop
                            // writes the gzip trailer while the MemoryStream stays usable.
                            uploadContent = new GZipStream(stream, CompressionMode.Compress, true);
                        }

                        var buffer = new Byte[128 * 1024];
                        var dataLen = (long)0;
                        //限制最大数据块为 256M
                        while (!stopped)
                        {
                            // Reads at most 128 KiB at a time, or less when the target size is
                            // smaller.
                            var count = uploadBlockSize > buffer.Length ? buffer.Length : (int)uploadBlockSize;
                            var n = uploadFile.FileStreamReader.Read(buffer, 0, count);
                            if (n <= 0)
                            {
                                break;
                            }
                            dataLen += n;
                            uploadContent.Write(buffer, 0, n);
                            // Flushing pushes compressed bytes into the MemoryStream so that its
                            // Length can be compared with the target size. A compressed block can
                            // therefore hold far more raw data, up to the 256 MiB cap.
                            uploadContent.Flush();
                            if (pos + dataLen == uploadFile.FileStreamReader.Length || stream.Length >= uploadBlockSize || dataLen >= 256 * 1024 * 1024)
                            {
                                break;
                            }

                            mReqCancellation.ThrowIfCancellationRequested();
                        }

                        if (uploadContent is GZipStream)
                        {
                            uploadContent.Dispose();
                        }
                        stream.Position = 0;
                        var outP = new List<UploadFileInfo>();
                        var uF = new UploadFileInfo();
                        // uF starts from CopyTo and then gets its own stream, offset, compression
                        // flag and raw length.
                        uploadFile.CopyTo(uF);
                        uF.FileContentCompressed = compress;
                        uF.FileStreamReader = stream;
                        uF.Offset = pos;
                        uF.UncompressedContentLength = dataLen;
                        outP.Add(uF);
                        uploadBlockQueue.Enqueue(outP);
                        pos += dataLen;

                        // Back-pressure: the reader pauses until fewer than maxThreadCount blocks
                        // are queued, which bounds the memory held in unsent blocks.
                        SpinWait.SpinUntil(() =>
                        {
                            mReqCancellation.ThrowIfCancellationRequested();
                            return (uploadBlockQueue.Count < maxThreadCount) || stopped;
                        });
                        if (pos == uploadFile.FileStreamReader.Length)
                        {
                            break;
                        }
                    }
                    // Set to true only when the whole file was read. After a stop it stays false,
                    // and startUpload leaves through the stopped flag instead.
                    finishedReading = (pos == uploadFile.FileStreamReader.Length);
                }
                catch(OperationCanceledException e)
                {
                    stopped = true;
                    LogUtil.LogInfo(e.Message + "---" + e.StackTrace);
                    LogUtil.Trace("Prepare uploading failed, uploading stopped; exception: " + e.Message + " --- " + e.StackTrace);
                }
                catch (Exception e) // Exception from GZipStream
                {
                    errMsg += e.Message;
                    stopped = true;
                    LogUtil.LogError(e.Message + "---" + e.StackTrace);
                    LogUtil.Trace("Prepare uploading failed, uploading stopped; exception: " + e.Message + " --- " + e.StackTrace);
                }

                // Exit signal for the reader, guarded because Stop may already have signalled on
                // its behalf.
                if (mCountdEvt.CurrentCount > 0)
                {
                    mCountdEvt.Signal();
                }
            });
        }

        /// <summary>
        /// Virtual so that a derived class can supply a different uploader for each block.
        /// </summary>
        protected virtual APIUpload GetUploadAPI(List<UploadFileInfo> files, Action<ProgressInfo> fileUploadProgress)
        {
            return new APIUpload(parentPath, files, fileUploadProgress, overwrite);
        }

        /// <summary>
        /// Sends one block. Every path of the upload callback either calls retResult or sends the
        /// block again by calling UploadBlock with the same arguments.
        /// </summary>
        protected void UploadBlock(List<UploadFileInfo> files, Action<ProgressInfo> fileUploadProgress, Action<FuncResult<long>> retResult, int triedTimes, DateTime firstRequest)
        {
            var uploader = GetUploadAPI(files, fileUploadProgress);
            uploader.ReqCancellation = mReqCancellation;
            uploader.ActionCallback = (FuncResult<long> obj) =>
            {
                try
                {
                    if (stopped)
                    {
                        retResult(obj);
                        return;
                    }
                    if (!obj.Result)
                    {
                        #region catch cancel and ssl exception
                        // Statuses 1 to 999 other than 24, and statuses of 1000 and above, are not
                        // retried: the throws reach the catch blocks, which pass the result on.
                        // Status 0, 24 or a negative status goes on to the retry.
                        if (obj.status > 0 && obj.status != 24 && obj.status < 1000)
                        {
                            throw new OperationCanceledException("Caught err when uploading. errorCode=" + obj.status + "; descr=" + obj.Description);
                        }
                        else if (obj.status >= 1000)
                        {
                            throw new Exception(obj.Description);
                        }
                        #endregion

                        //If timeout(5 min), callback with error
                        { 
                            var timeSpan = DateTime.Now.Subtract(firstRequest);
                            // firstRequest is passed on unchanged by each retry, so the limit
                            // covers all attempts of the block together, not each attempt.
                            if (timeSpan.TotalMinutes > 5)
                            {
                                LogUtil.LogError($"Upload file {files[0].FilePath} failed due to timeout ({timeSpan.TotalMinutes}mins), parent={parentPath}, cost={timeSpan.TotalMilliseconds}ms, api-status={obj.status}, api-descr={obj.Description}");
                                retResult(obj);
                                return;
                            }
                        }

                        mReqCancellation.ThrowIfCancellationRequested();

                        var time = 2 * 1000;
                        var ermsg = $"Upload file failed, will retry after {time} ms; triedTimes: {triedTimes};";
                        LogUtil.LogError(ermsg);
                        LogUtil.Trace(ermsg);
                        var f = files[0];
                        var fsPos = f.FileStreamReader.Position;
                        //将进度修正为原状
                        if (fileUploadProgress != null)
                            fileUploadProgress(new ProgressInfo() { DoneThisTime = -1 * fsPos });
                        // Rewinds the block stream so the retry sends it again from its first
                        // byte.
                        f.FileStreamReader.Seek(0, SeekOrigin.Begin);

                        // The retry runs on the callback's thread after a fixed two-second sleep,
                        // with the attempt number raised by one.
                        Thread.Sleep(time);
                        UploadBlock(files, fileUploadProgress, retResult, ++triedTimes, firstRequest);
                    }
                    else
                    {
                        retResult(obj);
                    }
                }
                catch (OperationCanceledException ex)
                {
                    LogUtil.Trace($"{files[0].FileName} --- UploadBlock ---> {ex.Message}\r{ex.StackTrace}");
                    LogUtil.LogError($"{files[0].FileName} --- UploadBlock ---> {ex.Message}\r{ex.StackTrace}");
                    retResult(obj);
                }
                catch (Exception ex)
                {
                    LogUtil.Trace($"{files[0].FileName}\r{obj.status} --- {obj.Description} ---> {ex.Message} --- {ex.StackTrace}");
                    LogUtil.LogError($"{files[0].FileName}\r{obj.status} --- {obj.Description}  ---> {ex.Message} --- {ex.StackTrace}");
                    retResult(obj);
                }
            };
            uploader.SendRequestToServer();
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            
        }

        /// <summary>
        /// Returns false when both loops have already finished. Otherwise it cancels the token. If
        /// only one loop has started, it signals twice on behalf of the other, then waits until the
        /// count reaches zero; if neither has started, it only cancels. The in-flight count falls as
        /// the cancelled blocks end, and Start is refused until it is zero.
        /// </summary>
        public bool Stop()
        {
            if (mCountdEvt.CurrentCount == 0)
            {
                return false;
            }
            cancellationSource.Cancel();
            if (mCountdEvt.CurrentCount < 4)
            {
                if (isPrepareThreadActive && !isUploadThreadActive)
                {
                    if (mCountdEvt.CurrentCount > 0)
                    {
                        mCountdEvt.Signal();
                    }
                    if (mCountdEvt.CurrentCount > 0)
                    {
                        mCountdEvt.Signal();
                    }
                    LogUtil.Trace($"Download stop {newProInfo.CurrObjName} --- mCountdEvt.CurrentCount {mCountdEvt.CurrentCount}\r");
                    SpinWait.SpinUntil(() => { return mCountdEvt.CurrentCount == 0; });
                }
                else if (!isPrepareThreadActive && isUploadThreadActive)
                {
                    if (mCountdEvt.CurrentCount > 0)
                    {
                        mCountdEvt.Signal();
                    }
                    if (mCountdEvt.CurrentCount > 0)
                    {
                        mCountdEvt.Signal();
                    }
                    LogUtil.Trace($"Download stop {newProInfo.CurrObjName} --- mCountdEvt.CurrentCount {mCountdEvt.CurrentCount}\r");
                    SpinWait.SpinUntil(() => { return mCountdEvt.CurrentCount == 0; });
                }
                else if (isPrepareThreadActive && isUploadThreadActive)
                {
                    LogUtil.Trace($"Download stop {newProInfo.CurrObjName} --- mCountdEvt.CurrentCount {mCountdEvt.CurrentCount}\r");
                    SpinWait.SpinUntil(() => { return mCountdEvt.CurrentCount == 0; });
                }
            }
            return true;
        }

        /// <summary>
        /// Refuses while any block is in flight. It resets the flags and puts the countdown back to
        /// four but keeps uploadedPos, so the reader resumes where the last confirmed block ended.
        /// The new token source is not linked to the token given to the constructor.
        /// </summary>
        public bool Start()
        {
            if (uploadThdCount > 0)
            {
                return false;
            }
            errMsg = String.Empty;
            mCountdEvt.Reset();
            stopped = false;
            isPrepareThreadActive = false;
            isUploadThreadActive = false;
            finishedReading = false;
            cancellationSource = new CancellationTokenSource();
            SendRequestToServer();
            return true;
        }

        /// <summary>
        /// Clears the resume position so the whole file is read again. Start's return value is
        /// ignored, so this always returns true.
        /// </summary>
        public bool Restart()
        {
            uploadedPos = 0;
            Start();
            return true;
        }
    }
}
