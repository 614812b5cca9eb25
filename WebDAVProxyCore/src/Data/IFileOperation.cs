/*
 * Declares a contract for remote file and folder work: listing, detail lookup, download, delete,
 * rename, copy or move, share, search and permission query. No method returns a value. Each one
 * hands its outcome to a completion callback wrapped in FuncResult, so callers continue their work
 * inside that callback rather than after the call.
 */
using TALRORO.WindowsPhoneDataEntities.MOD;
using System;
using System.Collections.Generic;

namespace WebDAVProxyCore.Data
{
    public interface IFileOperation
    {
        void APIGetFolderPermission(string strPath, Action<FuncResult<double>> completeCallBack);

        /// <summary>
        /// searchPattern defaults to null, so a caller may leave it out.
        /// </summary>
        void APIGetFolderFileList(string strParentPath, bool bGetFromAPI, Action<FuncResult<List<ObjItemBase>>> completeCallBack, string searchPattern = null);

        /// <summary>
        /// size is passed as a string, not a number.
        /// </summary>
        void APIDownloadFile(ObjItemBase cloudItem, string localFile, string size, Action<FuncResult<ObjItemBase>> completeCallBack);

        void APIGetFileDetail(string path, Action<FuncResult<ObjItemBase>> completeCallBack, bool bForceUpdateDB = false);

        void APIGetFolderDetail(string path, Action<FuncResult<ObjItemBase>> completeCallBack);

        void APIDelete(string path, bool isFolder, Action<FuncResult<bool>> completeCallBack);

        void APIEditFile(ObjItemBase obj, string newName, Action<FuncResult<bool>> completeCallBack);

        void APIEditFolder(ObjItemBase obj, string newName, Action<FuncResult<bool>> completeCallBack);

        void APIRenameFolder(ObjItemBase obj, string newName, Action<FuncResult<bool>> completeCallBack);

        /// <summary>
        /// One signature serves both copy and move, and isMove picks which one happens.
        /// </summary>
        void APICopy(string filePath, string folderPath, string destFolderPath, bool isMove, Action<FuncResult<bool>> completeCallBack);

        /// <summary>
        /// sendChgNotification and isShareToAllMembers are passed as strings, not bool, so
        /// implementers receive them as text.
        /// </summary>
        void APIShare(long folderID, string shareName, string shareDescription, double permissionID, string sharePassword, string folderPath, string sendChgNotification, string users, string shareToGroup, string isShareToAllMembers, Action<FuncResult<bool>> completeCallBack);

        void APISearch(string parentPath, string objName, Action<FuncResult<List<ObjItemBase>>> completeCallBack);
    }
}
