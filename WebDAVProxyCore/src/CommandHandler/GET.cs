/*
 * Serves a WebDAV GET: looks the item up and answers 304 when both the cloud time and the local
 * cache file match the client's If-Modified-Since or If-None-Match time. Otherwise it streams the
 * whole item (200) or one byte range (206) in 128 KiB chunks, passing encrypted items through a
 * decrypting stream. A stop handler registered under a fresh download ID lets a notification end
 * the transfer, and each chunk sends a progress item under that ID. Failures close the response,
 * report progress or a message, and clear the WebClient service cache entry for the file.
 */
using DataContract;
using DataContract.Command;
using TALRORO.Common;
using TALRORO.Common.Encryption;
using TALRORO.Common.Util;
using TALRORO.Common.Util.LongFile;
using TALRORO.WindowsPhoneDataEntities.MOD;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text.RegularExpressions;
using WebDAVProxyCore.Data;
using WebDAVProxyCore.Exceptions;
using WebDAVProxyCore.Http;
using WebDAVProxyCore.Notify;
using WebDAVProxyCore.StorageProvider;
using WebDAVProxyCore.Util;

namespace WebDAVProxyCore.CommandHandler
{
    public class GET : CommandHandlerBase
    {
        /// <summary>
        /// New GUID per request; ties the stop handler and every progress item of this transfer
        /// together.
        /// </summary>
        private string downloadID;

        /// <summary>
        /// Set to "Cache" when the data comes from a local cached file stream; passed to the speed
        /// figure of each progress update.
        /// </summary>
        private string Cached;
        protected override void Process()
        {
            string hrefPath = this._request.RequestPath;

            // Start and count of the bytes to fetch; a count of 0 keeps the 200 path below.
            long startRange = 0;
            long countRange = 0;
            bool bForMac = false;
            if (SystemUtil.isMacOS)
            {
                bForMac = false;
            }

            var obj = this.storageProvider.GetInfoWithCache(hrefPath);
            if (obj == null)
            {
                this._response.Output404();
                return;
            }




            string headerPath = "If-Modified-Since";
            string headeretag = "If-None-Match";
            // MinValue means no conditional header was sent; If-Modified-Since wins when both are
            // present.
            DateTime dtModify = DateTime.MinValue;
            if (this._request.Headers.ContainsKey(headerPath))
            {
                dtModify = StringUtil.StrToDate(this._request.Headers[headerPath]);
            }
            else if (this._request.Headers.ContainsKey(headeretag))
            {
                string etag = this._request.Headers[headeretag];
                // The ETag sent below holds the UTC tick count of ModifyTime, so the value is read
                // as ticks; with unspecified kind, ToLocalTime treats it as UTC.
                DateTime dtETag = new DateTime(StringUtil.StrToLong(etag));
                dtModify = dtETag.ToLocalTime();
            }
            LogUtil.LogInfo($"GET add command:{obj.ObjPath}, {obj.ModifyTime}");
            if (dtModify > DateTime.MinValue)
            {
                // A 304 needs two matches: the cloud ModifyTime and the local cache file's time
                // must both agree with the client's time; a missing or differing cache copy means
                // the body is sent again.
                if (Utility.CompareWith(obj.ModifyTime, dtModify))
                {
                    CustFileInfo cacheFileInfo = this.storageProvider.GetCacheFileInfo(obj);
                    if (cacheFileInfo.Exists && Utility.CompareWith(cacheFileInfo.LastModifyTime, dtModify))
                    {
                        this._response.Output304(dtModify);
                        return;
                    }
                }
            }

            long requestStartRange = -1L;
            long endRange = -1L;
            this.GetRequestRange(out requestStartRange, out endRange);

            // With ObjSize 1000, "bytes=100-" gives end -1, clamped to 999, so count is 900 and
            // the answer is 206 with "bytes 100-999/1000"; "bytes=0-5000" is clamped to 999 the
            // same way.
            if (requestStartRange >= 0 && (endRange < 0 || endRange >= obj.ObjSize))
            {
                endRange = obj.ObjSize - 1;
            }
            // Without a Range header (start -1) start and count stay 0. An empty item with
            // "bytes=0-" gets end -1 and count 0, so it also takes the 200 path.
            if (requestStartRange >= 0)
            {
                startRange = requestStartRange;
                countRange = endRange - startRange + 1;
            }

            this.downloadID = Utility.GetGUIDString();
            bool toStop = false;
            // The callback only sets a flag; the copy loop checks it before each read, and the
            // finally block unregisters the handler.
            NotifyManager.Instance.RegisterStopTransferHandler(this.downloadID, (StopTransfer objT) =>
            {
                toStop = true;
            });

            Stream stream = null;
            Progress progress = new Progress(0);
            try
            {
                // A null stream returns 404 from inside the try, so the finally block still
                // unregisters the stop handler.
                stream = this.storageProvider.Get(obj, startRange, countRange);
                if (stream == null)
                {
                    this._response.Output404();
                    return;
                }

                // Limits match the warning text: 248 characters in general, 218 for Excel formats.
                // Going over them only sends a warning; the download still proceeds.
                int MAX_PATH_LENGTH = 248;
                if (FileSystemUtil.IsExcelFormat(obj.ObjName))
                {
                    MAX_PATH_LENGTH = 218;
                }
                string requestPath = this._request.RequestPath;
                SecurityToken securityToken = null;
                SecurityToken.CheckSecureCode(this._request.SecureCode, ref securityToken);
                // The secure code's root path is cut out of the path before the URL length is
                // measured.
                if (securityToken != null && !string.IsNullOrEmpty(securityToken.RootPath))
                {
                    requestPath = requestPath.Replace(securityToken.RootPath, "");
                }
                string host = "http://" + this._request.SrcHost + "/" + requestPath;

                if (host.Length >= MAX_PATH_LENGTH)
                {
                    string msg = $"The file path length of \"{host}\" is {host.Length}, " +
                                $"Windows Explorer (and MS Office) limit the maximum path length to {MAX_PATH_LENGTH} characters. " +
                                $"Please shorten your file/folder names. Otherwise, you cannot open or edit the file.";
                    NotifyManager.Instance.SendNotification(TransferAction.ShowWarning, 0, "", "", msg, this._request.WindowsSSID);
                }
                if (stream is CustFileStream)
                {
                    Cached = "Cache";
                }
                long length = stream.Length;
                Stream outputStream = this._response.OutputStream;
                // The decrypting wrapper sits on the response stream, and the announced length is
                // 128 bytes less than the source stream's length.
                if (obj.IsEncrypted)
                {
                    EncryptionKeyExchange EncKeyHandler = new EncryptionKeyExchange(_request.WindowsSSID, obj.ObjPath, 1);
                    outputStream = new DecStream(outputStream, new Func<bool, string>(EncKeyHandler.RequireNewKey));
                    length -= 128L;
                }

                // 206 carries Content-Range against the full ObjSize; only the 200 path sends
                // Last-Modified and an ETag of UTC ticks, which If-None-Match carries back later.
                if (countRange > 0)
                {
                    this._response.HttpStatusCode = 206;
                    this._response.HttpStatusDescription = "Partial Content";
                    this._response.AddHeader("Content-Range", "bytes " + startRange.ToString() + "-" + endRange.ToString() + "/" + obj.ObjSize.ToString());
                }
                else
                {
                    this._response.HttpStatusCode = 200;
                    this._response.HttpStatusDescription = "OK";
                    this._response.AddHeader("Last-Modified", Utility.GetGMTDateString(obj.ModifyTime));
                    this._response.AddHeader("ETag", "\"" + obj.ModifyTime.ToUniversalTime().Ticks.ToString() + "\"");
                }

 
                this._response.AddHeader("Content-Length", length.ToString());

                // Only file types the user's settings allow to lock get the LastModified cookie.
                if (Utility.AllowToLockFile(FileSystemUtil.GetFileExtension(hrefPath), this._request.GetConstructDataSet(_request.WindowsSSID)))
                {
                    this.AddLastModifiedHeader(obj.ModifyTime, this._request.RequestPath);
                    LogUtil.LogInfo("Get " + hrefPath + " set cookie: last modified.");
                }
                LogUtil.LogInfo($"GET {hrefPath} original startRange:{requestStartRange} endRange:{endRange} " +
                    $"obj.size:{obj.ObjSize} this time download size:{length};" +
                    $"endRange-startRange={endRange - requestStartRange}");

                // A failure while writing headers is treated as a lost client and goes to the
                // handler that reports 404 progress.
                try
                {
                    this._response.OutputHeader("");
                }
                catch (Exception)
                {
                    throw new ClientDisconnectException("Remote client has been disconnected");
                }
                // The earlier Progress(0) only serves the catch blocks if something fails before
                // this point; from here progress counts against the announced length.
                progress = new Progress(length);
                progress.UploadFirstBlock(true);
                byte[] buf = new byte[131072];
                int done = 0;
                // Ends without error when the service shuts down; otherwise runs until a read
                // returns 0 bytes.
                while (!WellaNoSystem.Instance.IsShuttingDown)
                {
                    if (toStop)
                    {
                        // The connection is marked for closing before throwing, as the body stops
                        // partway.
                        this._request.ToCloseConnection = true;
                        throw new ClientDisconnectException("The transfer has been stopped.");
                    }
                    int readbytes = stream.Read(buf, 0, buf.Length);
                    if (readbytes <= 0)
                    {
                        break;
                    }

                    DateTime timeStart = DateTime.Now;
                    try
                    {
                        outputStream.Write(buf, 0, readbytes);
                        done += readbytes;
                        progress.Increase(readbytes);

                        progress.GetMessage("");
                        progress.LastSendTime = DateTime.Now;
                        UpdateProgress(progress);

                    }
                    catch (Exception ex) when (!(ex is EnterEncKeyCancelException || ex is EncKeyIncorrectException))
                    {
                        // Any write failure other than the two key exceptions becomes a
                        // ClientDisconnectException; the key exceptions pass on to their own
                        // handlers below.
                        throw new ClientDisconnectException("The data was successfully downloaded from WellaNo, but WebClient service refused to write data to your local disk. \r\n\r\n" + ex.Message + "\r\n");
                    }
                }
                // Only the decrypting wrapper is closed here, after its last chunk.
                if (outputStream is DecStream)
                {
                    outputStream.Close();
                }
                LogUtil.LogInfo($"file={obj.ObjName}, obj.ObjSize={obj.ObjSize}, readsize={done}; rangeCount={countRange}");
            }
            catch (ClientDisconnectException ex)
            {
                // Disconnects and stops send progress with the 404 marker in place of a
                // percentage.
                LogUtil.LogError("file=" + obj.ObjName + ", message=" + ex.Message);
                progress.GetMessage(ex.Message);
                progress.LastSendTime = DateTime.Now;
                UpdateProgressWith404(progress);
                _response.CloseRequeset();
                // Every failure path closes the response and clears the WebClient service cache
                // entry for the file name.
                WindowsWebDAVBugFix.ClearWebClientServiceCacheByFullName(obj.ObjName, -60);

                return;
            }
            catch (EnterEncKeyCancelException ex)
            {
                // A cancelled key prompt and a wrong key both close the connection and show a
                // message instead of a progress update.
                LogUtil.LogError(ex);
                _response.CloseRequeset();
                this._request.ToCloseConnection = true;
                WindowsWebDAVBugFix.ClearWebClientServiceCacheByFullName(obj.ObjName, -60);
                string strMsg = "Failed to decrypt the file, user did not enter decryption key.";
                this.SendNotification(TransferAction.ShowMessage, 0, strMsg);
                return;
            }
            catch (EncKeyIncorrectException ex)
            {
                LogUtil.LogError(ex);
                _response.CloseRequeset();
                this._request.ToCloseConnection = true;
                WindowsWebDAVBugFix.ClearWebClientServiceCacheByFullName(obj.ObjName, -60);
                string strMsg = "Failed to decrypt the file, the decryption key is incorrect.";
                this.SendNotification(TransferAction.ShowMessage, 0, strMsg);
                return;
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex);
                _response.CloseRequeset();
                progress.GetMessage(ex.Message);
                // Other errors report the transfer as finished (Done set to TotalSize) together
                // with the error text.
                progress.Done = progress.TotalSize;
                progress.LastSendTime = DateTime.Now;
                UpdateProgress(progress);
                // File access and permission errors add a message naming the cache folder and the
                // program path, then try to repair the cache folder.
                if (ex is IOException || ex is UnauthorizedAccessException || ex is SecurityException)
                {

                    string sFolder = ReqCache.GetCacheRootFolderWithConfig(null);
                    string drivePath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\WellaNo\\Cloud Drive\\CloudDriveSvc.exe";

                    string msg1 = "Cloud Drive failed to write a file in the {0}. It is usually caused by 3rd party anti-virus software. Please add \"{1}\" to your" +
                        " anti-virus software's white list. You can also change (or uninstall) your anti-virus software. Windows 10 already" +
                        " includes Windows Defender anti-virus software.";
                    msg1 = string.Format(msg1, sFolder, drivePath);

                    SendNotification(TransferAction.ShowMessage, 0, msg1);

                    ReqCache.TrytoFixCacheFolder();
                }
                WindowsWebDAVBugFix.ClearWebClientServiceCacheByFullName(obj.ObjName, -60);

                return;
            }
            finally
            {
                // Runs on every exit, including the early 404 return, so the source stream is
                // closed and the stop handler removed.
                if (stream != null)
                {
                    stream.Close();
                    stream.Dispose();
                }
                NotifyManager.Instance.UnregisterStopTransferHandler(this.downloadID);
            }
        }
        /// <summary>
        /// Builds one queue update for this transfer's ID from the progress counters and sends it
        /// for the request's WindowsSSID.
        /// </summary>
        public void UpdateProgress(Progress progress)
        {
            TransferItem tmpTransferItem = new TransferItem();

            tmpTransferItem.Action = TransferAction.UpdateQueueItem;
            tmpTransferItem.Status = 0;
            tmpTransferItem.TransferItemID = downloadID;
            tmpTransferItem.ObjSize = progress.TotalSize;
            tmpTransferItem.ObjDoneSize = progress.Done;
            tmpTransferItem.ObjPath = _request.RequestPath;
            // With 262144 of 1048576 bytes done this gives 25; a total of 0 reports 100.
            tmpTransferItem.Precentage = progress.TotalSize != 0 ? StringUtil.StrToDouble(progress.Done * 1.0 / progress.TotalSize) * 100 : 100;
            tmpTransferItem.Speed = progress.GetSpeed(Cached);
            tmpTransferItem.Message = progress.Message;
            tmpTransferItem.RemainingTime = progress.GetRemainingTime();
            tmpTransferItem.TransferTime = progress.LastSendTime;

            NotifyManager.Instance.SendAsyncWithSSID(_request.WindowsSSID, tmpTransferItem);
        }

        public void UpdateProgressWith404(Progress progress)
        {
            TransferItem tmpTransferItem = new TransferItem();

            tmpTransferItem.Action = TransferAction.UpdateQueueItem;
            tmpTransferItem.Status = 0;
            tmpTransferItem.TransferItemID = downloadID;
            tmpTransferItem.ObjSize = progress.TotalSize;
            tmpTransferItem.ObjDoneSize = progress.Done;
            tmpTransferItem.ObjPath = _request.RequestPath;
            // Fixed at 404 instead of a computed share, for transfers that ended on a disconnect
            // or stop.
            tmpTransferItem.Precentage = 404;
            tmpTransferItem.Speed = progress.GetSpeed(Cached);
            tmpTransferItem.Message = progress.Message;
            tmpTransferItem.RemainingTime = progress.GetRemainingTime();
            tmpTransferItem.TransferTime = progress.LastSendTime;

            NotifyManager.Instance.SendAsyncWithSSID(_request.WindowsSSID, tmpTransferItem);
        }

        /// <summary>
        /// Only the first "bytes=start-end" form is read; a suffix range such as "bytes=-500" does
        /// not match, leaves both values at -1, and the whole item is sent. An empty end is read
        /// with -1 passed as its fallback.
        /// </summary>
        private void GetRequestRange(out long startRange, out long endRange)
        {
            string headerPath = "Range";
            startRange = -1L;
            endRange = -1L;
            if (this._request.Headers.ContainsKey(headerPath))
            {
                string s = this._request.Headers[headerPath];
                Regex rg = new Regex(@"bytes=([\d]+)-([\d]*)");
                Match m = rg.Match(s);
                if (m.Success)
                {
                    startRange = StringUtil.StrToLong(m.Groups[1].Value);
                    endRange = StringUtil.StrToLong(m.Groups[2].Value, -1L);
                }
            }
        }
    }
}
