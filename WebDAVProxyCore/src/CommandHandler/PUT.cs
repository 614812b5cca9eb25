/*
 * Stores the request body at the requested path through storageProvider.Put. It first checks that
 * the target is not a folder, that its parent exists and that it is not locked, then answers 201
 * for a new file and 204 for a replaced one. While the upload runs, progress is reported to
 * NotifyManager under a fresh upload ID, and a stop request registered under that ID cancels the
 * transfer.
 */
using System;
using System.IO;
using System.IO.Compression;
using TALRORO.Common;
using TALRORO.WindowsPhoneDataEntities.MOD;
using WebDAVProxyCore.Http;
using WebDAVProxyCore.Notify;
using WebDAVProxyCore.Util;

namespace WebDAVProxyCore.CommandHandler
{
    public class PUT : CommandHandlerBase
    {
        protected override void Process()
        {
            string requestPath = _request.RequestPath;
            LogUtil.LogInfo("PUT " + requestPath);

            // Fetched before the write so the final status can tell a new file from an overwrite.
            ObjItem existing = storageProvider.GetInfoWithCache(requestPath);
            if (existing != null && existing.ObjType == (int)ObjectType.FTP_FOLDER)
            {
                _response.Output409("Cannot write a folder");
                return;
            }
            if (storageProvider.GetInfoWithCache(Utility.GetParentPath(requestPath)) == null)
            {
                _response.Output409("Parent folder does not exist");
                return;
            }
            // OutputIfLocked writes its own response when it returns true, so this handler only
            // returns.
            if (OutputIfLocked(requestPath))
            {
                return;
            }

            // A body exists when Content-Length is positive or a Transfer-Encoding header is
            // present; otherwise an empty stream is stored, giving a zero-length file.
            bool hasBody = _request.ContentLength > 0 || _request.Headers.ContainsKey("Transfer-Encoding");
            Stream body = hasBody ? new CustStream(_request) : new MemoryStream();
            if (hasBody && string.Compare(_request.ReadHeadValue("Content-Encoding"), "gzip", true) == 0)
            {
                // The decompressor wraps the raw stream, so Put receives the decoded bytes.
                body = new GZipStream(body, CompressionMode.Decompress);
            }

            string uploadID = Utility.GetGUIDString();
            bool toStop = false;
            // The handler only sets toStop; cancellation takes effect at the next progress
            // callback.
            NotifyManager.Instance.RegisterStopTransferHandler(uploadID, obj =>
            {
                toStop = true;
            });
            Progress progress = new Progress(0);
            progress.UploadFirstBlock();
            bool ok;
            try
            {
                using (body)
                {
                    // a throw from the progress callback cancels the upload: it then fails as any other
                    ok = storageProvider.Put(requestPath, body, p =>
                    {
                        if (toStop)
                        {
                            throw new OperationCanceledException("The transfer has been stopped.");
                        }
                        progress.TotalSize = p.TotalSize;
                        progress.Increase(p.DoneThisTime);
                        progress.LastSendTime = DateTime.Now;
                        NotifyManager.Instance.UpdateProgress(progress, _request.WindowsSSID, requestPath, uploadID);
                    });
                }
            }
            finally
            {
                // Unregistering in finally removes the stop handler whether Put returns or throws.
                NotifyManager.Instance.UnregisterStopTransferHandler(uploadID);
            }
            if (!ok)
            {
                // A false result from Put is answered with 503.
                _response.Output503();
                return;
            }

            // The item is read again after the write, so the last-modified header uses the stored
            // modification time.
            ObjItem stored = storageProvider.GetInfoWithCache(requestPath);
            if (stored != null && Utility.AllowToLockFile(TALRORO.Common.Util.FileSystemUtil.GetFileExtension(requestPath), _request.GetConstructDataSet(_request.WindowsSSID)))
            {
                AddLastModifiedHeader(stored.ModifyTime, requestPath);
                LogUtil.LogInfo("PUT " + requestPath + " set cookie: last modified.");
            }
            if (existing == null)
            {
                _response.HttpStatusCode = 201;
                _response.HttpStatusDescription = "Created";
                _response.AddHeader("Location", GetFullPath(requestPath));
                _response.OutputHeader(string.Empty);
            }
            else
            {
                _response.Output204();
            }
        }
    }
}
