/*
 * Downloads a file from the server into a caller-supplied stream and reports progress through a
 * callback. The item constructors build a filePath query with optional share and gallery flags.
 * The path constructor stores a byte offset and a cancellation token. APIDownloadModel fetches
 * from a model URL and seeks past the bytes already in the stream. On completion, a reply without
 * RETURN_STATUS counts as success and any status counts as a server error; the result then goes to
 * ActionCallback, or else the stream is disposed.
 */
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.Common;
using TALRORO.Common.Util;
using System;
using System.IO;
using System.Threading;

namespace TALRORO.APILibrary.API
{
    public class APIDownloadFile : APIBase<ObjItemBase>
    {
        protected string DownFilePath;
        protected bool downloadModel;
        protected long doneSize;
        protected Stream mFileStream;
        protected Action<ProgressInfo> mFuncUpdateProgress;
        protected string moreQueryStrings;
        protected ObjItemBase reulstObj;
        protected bool IsforcedDownload;

        public APIDownloadFile(ObjItemBase objItemBase, Stream fileStream, string qString, Action<ProgressInfo> funcProgress, bool bIsGallery = false)
            : this("", objItemBase, fileStream, qString, funcProgress, bIsGallery)
        {
        }

        protected string isShare = "";
        protected string isGallery = "";

        public bool ToDisposeFStream = true;

        /// <summary>
        /// When objItemBase is null nothing is set, so the instance keeps its default field values.
        /// </summary>
        public APIDownloadFile(string shareID, ObjItemBase objItemBase, Stream fileStream, string qString, Action<ProgressInfo> funcProgress, bool bIsGallery = false)
        {
            if (objItemBase != null)
            {
                this.DownFilePath = objItemBase.ObjPath;
                this.moreQueryStrings = qString ?? "";
                if (!string.IsNullOrEmpty(shareID))
                {
                    isShare = "&share=true&shareID=" + shareID;
                    // The share flag is removed from the extra query because GetDownLoadUri
                    // inserts isShare itself. For example, shareID "5" with qString
                    // "a=1&share=true&shareID=5" leaves moreQueryStrings "a=1".
                    this.moreQueryStrings = this.moreQueryStrings.Replace(isShare, "");
                }
                else
                if (this.DownFilePath.IndexOf("\\\\") == 0)
                {
                    // A path that begins with two backslashes is also sent as a share, but without
                    // a share ID.
                    isShare = "&share=true";
                    this.moreQueryStrings = this.moreQueryStrings.Replace(isShare, "");
                }
                if (bIsGallery) this.isGallery = "&isGallery=true";

                this.reulstObj = objItemBase;
                IsforcedDownload = true;
                this.mFuncUpdateProgress = funcProgress;
                this.mFileStream = fileStream;
            }
        }

        /// <summary>
        /// Here doSize is the byte count already held in fileStream, and cts becomes the request's
        /// cancellation token; no share or gallery flags are set.
        /// </summary>
        public APIDownloadFile(string path, Stream fileStream, Action<ProgressInfo> funcProgress, bool isDownloadModel, long doSize, CancellationToken cts)
        {
            this.doneSize = doSize;
            this.downloadModel = isDownloadModel;
            this.mFuncUpdateProgress = funcProgress;
            this.mFileStream = fileStream;
            this.DownFilePath = path;
            this.fileName = path;
            this.ReqCancellation = cts;
        }

        public override void SendRequestToServer()
        {
            string downurl = this.GetDownLoadUri();
            this.BeginSendRequest(downurl, "", null, this.mFileStream, this.mFuncUpdateProgress, "");
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            FuncResult<ObjItemBase> fres = new FuncResult<ObjItemBase> { ObjValue = this.reulstObj };
            string ret = "";
            // Success needs both a working transport and no RETURN_STATUS, because any status key
            // is treated as an error reply rather than as file content.
            if (fRet.Result && !this.mapResults.TryGetValue("RETURN_STATUS", out ret))
            {
                fres.Result = true;
                fres.Description = DictUtil.GetResource("API.Successful");
            }
            else
            {
                fres.Result = false;
                if (!string.IsNullOrEmpty(ret))
                {
                    fres.status = int.Parse(ret);
                    fRet.status = int.Parse(ret);
                    string des = "";
                    // The server's RETURN_STATUSDESCR is preferred as the message, falling back to
                    // the transport description when it is missing or empty.
                    this.mapResults.TryGetValue("RETURN_STATUSDESCR", out des);
                    if (string.IsNullOrEmpty(des))
                    {
                        des = fRet.Description;
                    }
                    fres.Description = des;
                }
                else
                {
                    fres.status = fRet.status;
                    fres.Description = fRet.Description;
                }
            }

            // With a callback the stream is left open for the caller; without one it is disposed
            // here unless ToDisposeFStream was cleared.
            if (this.ActionCallback != null)
            {
                this.ActionCallback(fres);
            }
            else
            {
                if (this.mFileStream != null && ToDisposeFStream)
                {
                    this.mFileStream.Dispose();
                    this.mFileStream = null;
                }
            }
        }

        public virtual string GetDownLoadUri()
        {
            string url = this.GetBaseUrlWithSessionID(APIURLsPool.API_DownLoadFile, false);
            // For example, path "/a b.jpg" with no share, extra query "x=1" and gallery on gives
            // filePath=%2Fa%20b.jpg&forcedDownload=true&x=1&isGallery=true.
            string queryString = string.Format("filePath={0}{1}&forcedDownload=true&{2}{3}", new object[] { Uri.EscapeDataString(this.DownFilePath), this.isShare, this.moreQueryStrings, this.isGallery });
            return url + "&" + queryString;
        }
    }

    public class APIDownloadModel : APIDownloadFile
    {
        public APIDownloadModel(string modelFilePath, Stream fileStream, Action<ProgressInfo> funcProgress, bool isDownloadModel, long doSize, CancellationToken cts)
            : base(modelFilePath, fileStream, funcProgress, isDownloadModel, doSize, cts)
        {
            this.doneSize = doSize;
            this.downloadModel = isDownloadModel;
            this.mFuncUpdateProgress = funcProgress;
            this.mFileStream = fileStream;
            this.DownFilePath = modelFilePath;
            this.fileName = modelFilePath;
            this.ReqCancellation = cts;
        }

        public override void SendRequestToServer()
        {
            string downurl = this.GetDownLoadUri();
            // Seeking first makes incoming bytes land after the doneSize bytes already in the
            // stream, so the stream must support seeking whenever doneSize is positive.
            if (this.mFileStream != null && this.doneSize > 0L)
            {
                this.mFileStream.Seek(this.doneSize, SeekOrigin.Begin);
            }
            this.BeginSendRequest(downurl, "", null, this.mFileStream, this.mFuncUpdateProgress, "");
        }

        public override string GetDownLoadUri()
        {
            string url = TALRORO.Common.WellaNoSystem.Instance.UrlBase + APIURLsPool.API_DownLoadModel;
            // The model path is appended unescaped, and the local time string makes each request's
            // URL differ, for example .../model.bin?t=<current time>.
            url = url + "/" + this.DownFilePath + "?t=" + DateTime.Now.ToString();
            return url;
        }
    }
}
