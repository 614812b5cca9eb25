/*
 * Builds each upload request for the Dropbox endpoint. When asked for an upload API object, it
 * composes a query from the session ID, subfolder, overwrite flag and the first file's offset,
 * prepends the server base URL, and passes that full URL to a plain APIUpload, so the URL-building
 * in APIUpload.SendRequestToServer is skipped.
 */
using System;
using System.Collections.Generic;
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.Common.Util;

using TALRORO.WindowsPhoneDataEntities.DTO;
using TALRORO.Common;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// APIUploadDropBox
    /// </summary>
    public class APIUploadDropbox : APIUploadPartOfFile
    {
        protected string mParentPath;
        protected Action<ProgressInfo> mFuncUpdateProgress = null;
        protected List<UploadFileInfo> mFiles;

        protected bool overwrite;

        public bool append = false;

        public APIUploadDropbox(string parentpath, List<UploadFileInfo> files,
             Action<ProgressInfo> funcProgress, bool isOverwrite, System.Threading.CancellationToken reqCancellation)
            : base(parentpath, files, funcProgress, isOverwrite, reqCancellation)
        {
            mParentPath = parentpath;
            mFiles = files;
            mFuncUpdateProgress = funcProgress;
            overwrite = isOverwrite;

        }

        protected override APIUpload GetUploadAPI(List<UploadFileInfo> files, Action<ProgressInfo> fileUploadProgress)
        {
            string appName = "YOUR_DROPBOX_ID";
            // Only files[0] supplies the offset and compression flag, so an empty list throws
            // here.
            var uploadFileInfo = files[0];

            // A null parent path becomes an empty Subfolder, and the t value from the current
            // ticks differs between calls.
            var apiPath = APIURLsPool.API_Uploadtodropbox + "?sesID=" + WellaNoSystem.Instance.SessionID
                + "&dropboxID=" + appName + "&Name=VSS" + "&Subfolder=" + Uri.EscapeDataString(mParentPath ?? string.Empty) + "&uniqueID=" + "YOUR_UNIQUE_ID"
                                         + "&t=" + DateTime.Now.Ticks.ToString()
                                         + "&overwrite=" + overwrite.ToString().ToLower()
                     + "&offset=" + uploadFileInfo.Offset.ToString()
                    + "&AutoCreateParentFolder=true";

            if (uploadFileInfo.FileContentCompressed)
            {
                apiPath += "&compress=true";
            }

            // append is public and read at this point, so it must be set before this method runs.
            if (append)
            {
                apiPath += "&append=true";
            }


            var apiURL = WellaNoSystem.Instance.UrlBase + apiPath;


            // This APIUpload still uses mParentPath to choose the shared-space message for status
            // 7.
            var api = new APIUpload(mParentPath, files, fileUploadProgress, overwrite);

            api.SetUploadAPIURL(apiURL);

            return api;
        }

    }


}
