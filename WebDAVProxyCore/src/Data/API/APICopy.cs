/*
 * Builds one copy-or-move call to the cloud API. The constructor stores the arguments, and
 * SendRequestToServer escapes them into the query of the session URL and starts the request. The
 * shared base then finishes the call. Nothing is read from the answer, so a successful call yields
 * true.
 */
using System;
using TALRORO.APILibrary.API;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace WebDAVProxyCore.Data
{
    /// <summary>
    /// Copies or moves a cloud file or folder into a folder, under its name or newName (Copy.aspx).
    /// Query: filePath or folderPath (the other empty), destFolderPath, isMove=true|false,
    /// overwrite=true|false, newName (when given).
    /// </summary>
    public class APICopy : APIBase<bool>
    {
        private readonly string filePath;
        private readonly string folderPath;
        private readonly string destFolderPath;
        private readonly bool isMove;
        private readonly bool overwrite;
        private readonly string newName;

        public APICopy(string filePath, string folderPath, string destFolderPath, bool isMove, bool overwrite, string newName = null)
        {
            this.newName = newName;
            // Null becomes empty, which fits the query rule that one of filePath and folderPath is
            // given and the other is left empty.
            this.filePath = filePath ?? "";
            this.folderPath = folderPath ?? "";
            this.destFolderPath = destFolderPath;
            this.isMove = isMove;
            this.overwrite = overwrite;
        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithSessionID(APIURLsPool.API_Copy);
            string query = string.Format("filePath={0}&folderPath={1}&destFolderPath={2}&isMove={3}&overwrite={4}",
                UriUtil.EscapeDataString(filePath, folderPath, destFolderPath, isMove ? "true" : "false", overwrite ? "true" : "false"));
            // newName is sent only when it is non-empty; without it the item keeps its own name in
            // the destination folder.
            if (!string.IsNullOrEmpty(newName))
            {
                query += "&newName=" + UriUtil.EscapeDataString(newName);
            }
            BeginSendRequest(url + "&" + query, "");
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            endRequestToServer(fRet);
        }

        protected override void GetValueFromServer(FuncResult<bool> fres)
        {
            // The answer carries nothing to read, so reaching this step is the success, and it is
            // reported as true in both Result and ObjValue.
            fres.Result = true;
            fres.ObjValue = true;
        }
    }
}
