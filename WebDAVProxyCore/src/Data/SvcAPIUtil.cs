using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using TALRORO.APILibrary.API;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace WebDAVProxyCore.Data
{
    /// <summary>
    /// The cloud calls the service makes, as synchronous calls over the API classes, for one customer
    /// (whose rows of the local DB the listings refresh). Cloud paths use '\'.
    /// </summary>
    public class SvcAPIUtil
    {
        /// <summary>Longest wait for a call that transfers no file.</summary>
        public static int CallTimeoutMs = 120000;

        private readonly long custID;

        public SvcAPIUtil(long custId)
        {
            custID = custId;
        }

        /// <summary>
        /// Sends the call and waits for its result; a call that does not answer in time gives a failed result.
        /// </summary>
        public static FuncResult<T> RunSync<T>(APIBase<T> api, int timeoutMs = -1)
        {
            FuncResult<T> result = null;
            using (ManualResetEvent done = new ManualResetEvent(false))
            {
                api.ActionCallback = r =>
                {
                    result = r;
                    try
                    {
                        done.Set();
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                };
                api.SendRequestToServer();
                if (!done.WaitOne(timeoutMs < 0 ? CallTimeoutMs : timeoutMs))
                {
                    return new FuncResult<T> { Result = false, status = -1, Description = "Timed out" };
                }
            }
            return result ?? new FuncResult<T> { Result = false, status = -1, Description = "No result" };
        }

        /// <summary>
        /// RunSync with the session of the customer's logon (its ConstructDataSet), not the last logon's.
        /// </summary>
        private FuncResult<T> Run<T>(APIBase<T> api, int timeoutMs = -1)
        {
            api.SesID = Util.ConstructDataSet.GetDataSetByCustomerID(custID)?.sessionID;
            return RunSync(api, timeoutMs);
        }

        public FuncResult<List<ObjItemBase>> APIGetFolderFileList(string path)
        {
            return Run(new APIGetFileFolderList(path, 2, false, 0, 3000));
        }

        /// <summary>
        /// Lists a folder from the server and brings the folder's rows of the local DB in step with it:
        /// rows of items gone or changed are replaced; rows with local changes not yet sent (SyncStatus
        /// other than SYNCED) stay. changed tells whether the DB differed.
        /// </summary>
        public List<ObjItemBase> RefreshListFromServer(string path, bool force, out bool changed)
        {
            changed = false;
            FuncResult<List<ObjItemBase>> ret = APIGetFolderFileList(path);
            if (ret == null || !ret.Result || ret.ObjValue == null)
            {
                return null;
            }
            try
            {
                DBUtil db = new DBUtil(custID);
                Dictionary<string, ObjItemBase> fresh = new Dictionary<string, ObjItemBase>(StringComparer.OrdinalIgnoreCase);
                foreach (ObjItemBase item in ret.ObjValue)
                {
                    item.CustomerID = custID;
                    item.Uid = custID;
                    fresh[item.ObjName ?? ""] = item;
                }
                FuncResult<List<ObjItemBase>> stored = db.GetObjItemsByParentPathSync(path);
                foreach (ObjItemBase row in stored != null && stored.ObjValue != null ? stored.ObjValue : new List<ObjItemBase>())
                {
                    ObjItemBase item;
                    bool known = fresh.TryGetValue(row.ObjName ?? "", out item);
                    if (row.SyncStatus != SyncStatus.SYNCED)
                    {
                        fresh.Remove(row.ObjName ?? "");
                        continue;
                    }
                    if (known && item.ObjType == row.ObjType && item.ObjSize == row.ObjSize
                        && item.ModifyTime.Ticks / TimeSpan.TicksPerSecond == row.ModifyTime.Ticks / TimeSpan.TicksPerSecond)
                    {
                        fresh.Remove(row.ObjName ?? "");
                        continue;
                    }
                    db.DeleteItemByPath(row.ObjPath, null);
                    changed = true;
                }
                if (fresh.Count > 0)
                {
                    db.AddListForUpdateDB(new List<ObjItemBase>(fresh.Values), false, r => { });
                    changed = true;
                }
            }
            catch (Exception ex)
            {
                Util.LogUtil.LogError("[SvcAPIUtil] - RefreshListFromServer " + path + ": " + ex.Message);
            }
            return ret.ObjValue;
        }

        public FuncResult<ObjItemBase> APIGetFileDetailSync(string path)
        {
            return Run(new APIGetFileDetail(path));
        }

        public FuncResult<bool> APIDelete(string path, bool isFolder)
        {
            return Run(new APIDelete(path, isFolder));
        }

        public FuncResult<bool> APICreateFolder(string parentPath, string name)
        {
            ObjItemBase parent = new ObjItemBase();
            parent.ObjPath = parentPath;
            return Run(new APINewEditFolder(parent, name));
        }

        /// <summary>
        /// Renames a file and/or sets its modify time (obj.ModifyTime).
        /// </summary>
        public FuncResult<bool> APIEditFile(ObjItemBase obj, string newName, bool overwrite)
        {
            return Run(new APINewEditFile(obj, newName, overwrite ? "true" : "false"));
        }

        /// <summary>
        /// Copies (or moves) a file or folder into destFolderPath, under newName when given.
        /// </summary>
        public FuncResult<bool> APICopy(string path, bool isFolder, string destFolderPath, bool isMove, bool overwrite, string newName = null)
        {
            return Run(new APICopy(isFolder ? "" : path, isFolder ? path : "", destFolderPath, isMove, overwrite, newName));
        }

        public FuncResult<ObjItemBase> APIDownloadFile(ObjItemBase item, Stream target, Action<ProgressInfo> progress)
        {
            APIDownloadFile api = new APIDownloadFile(item, target, "", progress);
            api.ToDisposeFStream = false;
            return Run(api, int.MaxValue);
        }

        /// <summary>
        /// Uploads a whole local file into a cloud folder under the given name.
        /// </summary>
        public FuncResult<long> APIUploadFile(string parentPath, string name, string localFile, DateTime modifyTime, Action<ProgressInfo> progress, bool overwrite)
        {
            using (FileStream fs = new FileStream(localFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                UploadFileInfo info = new UploadFileInfo();
                info.FileName = name;
                info.FilePath = localFile;
                info.FileStreamReader = fs;
                info.Offset = 0;
                info.Filesize = fs.Length;
                info.CreateTime = modifyTime;
                info.ModifyTime = modifyTime;
                List<UploadFileInfo> files = new List<UploadFileInfo> { info };
                return Run(new APIUpload(parentPath, files, progress, overwrite), int.MaxValue);
            }
        }

        public FuncResult<AccountBalance> APIGetAccountBalance()
        {
            return Run(new APIGetAccountBalance(true));
        }

        /// <summary>
        /// Locks ("lock") or unlocks ("unlock") a cloud file; duration in minutes.
        /// </summary>
        public FuncResult<LockItemInfo> APIEditLockUnlockFileEx(string action, string path, string lockType, string lockScope, int duration, string lockOwner, string lockToken, string byClientApp)
        {
            return Run(new APILockUnlockFile(action, path, lockType, lockScope, duration, lockOwner, lockToken, byClientApp));
        }

        public FuncResult<List<LockItemInfo>> APIGetLockPathList(string parentPath, bool isRecursive)
        {
            return Run(new APIGetLockPathList(parentPath, isRecursive));
        }

        /// <summary>
        /// Lock states of several paths, given as "path1|path2|".
        /// </summary>
        public FuncResult<List<LockItemInfo>> APIQueryLocksByClientApp(string paths)
        {
            return Run(new APIQueryLocksByClientApp(paths));
        }
    }
}
