/*
 * Wraps per-customer item database operations by forwarding each call to a DBObjItem built from
 * the customer ID held by the instance. Callback methods pass the caller's callback straight
 * through. The Sync variants block the calling thread on a ManualResetEvent until the callback
 * hands over a FuncResult, then return it. Some methods return the command's result directly, and
 * a few capture a callback result without waiting for it. DeleteDB and GetInstance are static and
 * need no customer.
 */
using TALRORO.WindowsPhoneDataEntities.MOD;
using System;
using System.Collections.Generic;
using System.Threading;
using static TALRORO.WindowsPhoneDataEntities.MOD.APICommandBase;
using WebDAV.SQLiteClient;
namespace WebDAVProxyCore.Data
{
    public class DBUtil
    {
        /// <summary>
        /// Fixed at construction; every command this instance builds is scoped to this customer ID.
        /// </summary>
        private long custID;
        public DBUtil(long _custID)
        {
            custID = _custID;
        }
        /// <summary>
        /// Not cached: each access constructs a new DBObjItem for custID, so every method below
        /// works on its own command object and nothing carries over between calls.
        /// </summary>
        private WebDAV.SQLiteClient.DBObjItem command
        {
            get
            {
                return new WebDAV.SQLiteClient.DBObjItem(custID);
            }
        }

        /// <summary>
        /// Customer-independent; goes straight to DBHelper rather than through a per-customer
        /// command.
        /// </summary>
        public static void DeleteDB()
        {
            DBHelper.DeleteDataBase();
        }

        /// <summary>
        /// Returns a new wrapper on every call; nothing is shared or cached between instances.
        /// </summary>
        public static DBUtil GetInstance(long custID)
        {
            return new DBUtil(custID);
        }

        public void AddObjItem(ObjItemBase Item, Action<FuncResult<int>> completeCallBack)
        {
            command.AddDBObjItem(Item, completeCallBack);
        }
        /// <summary>
        /// Starts from an empty FuncResult, lets the callback replace it and signal the event, then
        /// blocks on WaitOne until that happens, so the result returned is always the one the
        /// callback delivered. If the callback never runs, the call does not return.
        /// </summary>
        public FuncResult<int> AddObjItemSync(ObjItemBase Item)
        {
            FuncResult<int> ret = new FuncResult<int>();
            ManualResetEvent mre = new ManualResetEvent(false);
            command.AddDBObjItem(Item, (obj) =>
            {
                ret = obj;
                mre.Set();
            });
            mre.WaitOne();
            mre.Dispose();
            return ret;
        }

        /// <summary>
        /// filterPartFile is forwarded unchanged, and the resulting list arrives only through the
        /// callback.
        /// </summary>
        public void AddListForUpdateDB(List<ObjItemBase> ObjList, bool filterPartFile,
            Action<FuncResult<List<ObjItemBase>>> completeCallBack)
        {

            command.AddDBObjItems(ObjList, filterPartFile, completeCallBack);
        }
        /// <summary>
        /// Synchronous: the boolean comes straight back from MergeObjItems, with parentPath passed
        /// through as given.
        /// </summary>
        public bool MergeUpdates(List<ObjItemBase> ObjList, string parentPath)
        {         
            return command.MergeObjItems(ObjList, parentPath);
        }


        public void DeleteListByParentID(long lnParentID, Action<FuncResult<int>> completeCallBack)
        {
            command.DeleteByParentid(lnParentID, completeCallBack);
        }

        public void DeleteItemByPath(string path, Action<FuncResult<int>> completeCallBack)
        {
            command.DeleteByPath(path, completeCallBack);
        }
        /// <summary>
        /// Returns the command's result directly with no callback; the overload below also passes a
        /// SyncStatus to the command.
        /// </summary>
        public FuncResult<int> DeleteByPathWithStrict(string path)
        {
            return command.DeleteByPathWithStrict(path);
        }
        public FuncResult<int> DeleteByPathWithStrict(string path, SyncStatus syncStatus)
        {
            return command.DeleteByPathWithStrict(path, syncStatus);
        }
        /// <summary>
        /// Blocking form of the keyword-path delete, using the same event-wait pattern as
        /// AddObjItemSync.
        /// </summary>
        public FuncResult<bool> DeleteSubListByParentPathSync(string parentPath)
        {
            FuncResult<bool> result = new FuncResult<bool>();
            ManualResetEvent mre = new ManualResetEvent(false);
            // Ensures the path passed on ends with a backslash, e.g. "Docs\Sub" becomes
            // "Docs\Sub\" and "Docs\Sub\" stays as it is. DeleteObjItemByHaskeywords passes its
            // path unchanged. parentPath must not be null, because EndsWith is called on it.
            if (!parentPath.EndsWith("\\"))
            {
                parentPath += "\\";
            }
            command.DeleteByHasKeyWordsPath(parentPath, (ret) =>
            {
                result = ret;
                mre.Set();
            });
            mre.WaitOne();
            mre.Dispose();
            return result;
        }

        public void DeleteObjItemByHaskeywords(string strPath, Action<FuncResult<bool>> completeCallBack)
        {
            command.DeleteByHasKeyWordsPath(strPath, completeCallBack);
        }

        public void CreatRootFile()
        {
            command.CreateRootFile();
        }
        public void CreatShareRootFile()
        {
            command.CreateShareRootFile();
        }
        public void GetObjItemByPath(string strPath, Action<FuncResult<ObjItemBase>> completeCallBack)
        {
            command.SearchByPath(strPath, completeCallBack);
        }
        /// <summary>
        /// Blocks until the path lookup's callback runs and returns what it delivered.
        /// </summary>
        public FuncResult<ObjItemBase> GetObjItemByPathSync(string strPath)
        {
            FuncResult<ObjItemBase> ret = new FuncResult<ObjItemBase>();
            ManualResetEvent mre = new ManualResetEvent(false);
            command.SearchByPath(strPath, (re) =>
            {
                ret = re;
                mre.Set();
            });
            mre.WaitOne();
            mre.Dispose();
            return ret;
        }
        /// <summary>
        /// Same wait pattern, keyed by row id rather than path.
        /// </summary>
        public FuncResult<ObjItemBase> GetObjItemByRowIdSync(long rowId)
        {
            FuncResult<ObjItemBase> ret = new FuncResult<ObjItemBase>();
            ManualResetEvent mre = new ManualResetEvent(false);
            command.SearchByRowId(rowId, (re) =>
            {
                ret = re;
                mre.Set();
            });
            mre.WaitOne();
            mre.Dispose();
            return ret;
        }

        public void GetObjItemsByParentID(long lnParentID, Action<FuncResult<List<ObjItemBase>>> completeCallBack)
        {
            command.GetObjItemsByParentId(lnParentID, completeCallBack);
        }

        /// <summary>
        /// Blocking counterpart of GetObjItemsByParentID.
        /// </summary>
        public FuncResult<List<ObjItemBase>> GetObjItemsByParentIDSync(long lnParentID)
        {
            var ret = new FuncResult<List<ObjItemBase>>();
            ManualResetEvent mre = new ManualResetEvent(false);
            command.GetObjItemsByParentId(lnParentID, (re) =>
            {
                ret = re;
                mre.Set();
            });
            mre.WaitOne();
            mre.Dispose();
            return ret;
        }

        /// <summary>
        /// Blocks for the result. The defaults of -1 for the sizes and empty strings for the times
        /// are forwarded to the command as they are, together with path and searchName.
        /// </summary>
        public FuncResult<List<ObjItemBase>> GetObjItmesByConditions(string path,
            string searchName,
            int minSize = -1,
            int maxSize = -1,
            string modifyTimeStart = "",
            string ModifyTimeEnd = ""
            )
        {
            var ret = new FuncResult<List<ObjItemBase>>();
            ManualResetEvent mre = new ManualResetEvent(false);
            command.GetObjItmesByConditions(path, searchName, minSize, maxSize, modifyTimeStart, ModifyTimeEnd, (re) =>
            {
                ret = re;
                mre.Set();
            });
            mre.WaitOne();
            mre.Dispose();
            return ret;
        }

        public void GetObjItemsByParentPath
            (string parentPath, Action<FuncResult<List<ObjItemBase>>> completeCallBack
            , string searchPattern = null)
        {
            // Always passes -1 as topX; callers that need a limit use GetObjItemsByParentPathSync.
            command.GetObjItemsByParentPath(parentPath, completeCallBack, -1, searchPattern);
        }
        /// <summary>
        /// topX defaults to -1, matching the value the callback form always sends.
        /// </summary>
        public FuncResult<List<ObjItemBase>> GetObjItemsByParentPathSync
            (string parentPath, int topX = -1, string searchPattern = null)
        {
            var ret = new FuncResult<List<ObjItemBase>>();
            ManualResetEvent mre = new ManualResetEvent(false);
            command.GetObjItemsByParentPath(parentPath, (re) =>
            {
                ret = re;
                mre.Set();
            }, topX, searchPattern);
            mre.WaitOne();
            mre.Dispose();
            return ret;
        }
        /// <summary>
        /// topx has no default here and comes before the callback in the command's argument order.
        /// </summary>
        public FuncResult<List<ObjItemBase>> GetObjItemsByPathSync(string path, int topx)
        {
            var ret = new FuncResult<List<ObjItemBase>>();
            ManualResetEvent mre = new ManualResetEvent(false);
            command.GetObjItemsByPath(path, topx, (re) =>
            {
                ret = re;
                mre.Set();
            });
            mre.WaitOne();
            mre.Dispose();
            return ret;
        }
        public void GetObjItemByObjID(long lnObjID, Action<FuncResult<ObjItemBase>> completeCallBack)
        {
            command.SearchByObjId(lnObjID, completeCallBack);
        }

        public void UpdateRefreshTime(ObjItemBase Item)
        {
            command.UpdateRefTime(Item);
        }

        public void UpdateRefreshTimeEx(ObjItemBase Item, DateTime explicitTime)
        {
            // Unlike UpdateRefreshTime, passes the caller-supplied time to the command.
            command.UpdateRefTimeEx(Item, explicitTime);
        }
        public void UpdateObjItemById(long lnObjID, ObjItemBase NewTarget, Action<FuncResult<ObjItemBase>> completeCallBack)
        {
            command.UpdateObjItemById(lnObjID, NewTarget, completeCallBack);
        }

        /// <summary>
        /// Updates by oldItem.ObjPath with updateCreateTime set to true and -1 in the last slot,
        /// the same slot where UpdateObjItemBySyncStatus passes its status. For files whose old and
        /// new ModifyTime differ only in milliseconds, newItem is changed in place first, so the
        /// caller's object also carries the old time afterwards. Folders, and any change larger
        /// than milliseconds, pass through untouched.
        /// </summary>
        public void UpdateObjItem(ObjItemBase oldItem, ObjItemBase newItem, Action<FuncResult<ObjItemBase>> completeCallBack)
        {
            if (oldItem.ObjType == (int)ObjType.ObjFile && TALRORO.Common.Util.DateTimeUtil.OnlyMillisecondsDiffer(oldItem.ModifyTime, newItem.ModifyTime))
            {
                // Logs the current time, the path, and the new time being replaced by the old one.
                Util.LogUtil.LogInfo($"{TALRORO.Common.Util.DateTimeUtil.ToFullTimeString(DateTime.Now)}, Updating {oldItem.ObjPath} milliseconds from '{TALRORO.Common.Util.DateTimeUtil.ToFullTimeString(newItem.ModifyTime)}' to '{TALRORO.Common.Util.DateTimeUtil.ToFullTimeString(oldItem.ModifyTime)}'");
                // just data in rounded error
                newItem.ModifyTime = oldItem.ModifyTime;
            }

            command.UpdateObjItemByPath(oldItem.ObjPath, newItem, true, completeCallBack, -1);
        }
        /// <summary>
        /// No event is waited on here. The method returns ret as it stands when UpdateObjItemByPath
        /// returns: the callback's Result if the callback has already run, otherwise false. The
        /// status is cast to int for the command's last parameter.
        /// </summary>
        public bool UpdateObjItemBySyncStatus(ObjItemBase newItem, SyncStatus syncStatus)
        {
            bool ret = false;
            command.UpdateObjItemByPath(newItem.ObjPath, newItem, true, (updateRet) =>
            {
                ret = updateRet.Result;
            }, (int)syncStatus);
            return ret;
        }
        /// <summary>
        /// Lets the caller choose updateCreateTime, which UpdateObjItem always sets to true; the
        /// status slot is still -1.
        /// </summary>
        public void UpdateObjItemByPath(string path, ObjItemBase NewTarget, bool updateCreateTime, Action<FuncResult<ObjItemBase>> completeCallBack)
        {
            command.UpdateObjItemByPath(path, NewTarget, updateCreateTime, completeCallBack, -1);
        }
        public void UpdateFolderParentPath(ObjItemBase Item)
        {
            command.UpdateParentPath(Item);
        }
        public void UpdataPathRefTimeToNeed(string strPath)
        {
            command.UpdateRefTimeToNeedRefresh(strPath);
        }

        public void UpdatePermissionIdByShareID(long shareID, double newPerm)
        {
            command.UpdatePermissionIdByShareID(shareID, newPerm);
        }

        public FuncResult<List<ObjItemBase>> GetAllSyncItemsFromDB()
        {
            return command.SearchBySyncStatus();
        }

        public FuncResult<List<ObjItemBase>> GetPendingFilesFromDB(string parentpath)
        {
            return command.SearchPendingFiles(parentpath);
        }

        public void UpdatePathByPath(string oriParenPath, string destParentPath, Action<FuncResult<bool>> callback)
        {
            command.UpdatePathByPath(oriParenPath, destParentPath, callback);
        }

        /// <summary>
        /// Blocking overload of the callback form above, using the same event-wait pattern.
        /// </summary>
        public FuncResult<bool> UpdatePathByPath(string oriParenPath, string destParentPath)
        {
            var ret = new FuncResult<bool>();
            ManualResetEvent mre = new ManualResetEvent(false);
            command.UpdatePathByPath(oriParenPath, destParentPath, (re) =>
            {
                ret = re;
                mre.Set();
            });
            mre.WaitOne();
            mre.Dispose();
            return ret;
        }

        /// <summary>
        /// Works in two steps. If oriParenPath is non-empty, it first moves the paths with the
        /// blocking UpdatePathByPath and returns that result unchanged on failure, skipping the
        /// second step. Then it marks destParentPath with strictSuffix, which defaults to
        /// ".moving". A null or empty oriParenPath only marks the path.
        /// </summary>
        public FuncResult<bool> UpdatePathToUndonePath(string oriParenPath, string destParentPath, string strictSuffix = ".moving")
        {
            if(!string.IsNullOrEmpty(oriParenPath))
            {
                var ret1 = UpdatePathByPath(oriParenPath, destParentPath);
                if(!ret1.Result)
                {
                    return ret1;
                }
            }
            return command.UpdatePathToUndonePath(destParentPath, strictSuffix);
        }
        /// <summary>
        /// Uses the same default suffix as UpdatePathToUndonePath.
        /// </summary>
        public FuncResult<bool> UpdateUndonePathToNormal(string path, string strictSuffix = ".moving")
        {
            return command.UpdateUndonePathToNormal(path, strictSuffix);
        }
        /// <summary>
        /// Does not wait: returns the callback's result if the command invoked it before returning,
        /// otherwise the newly created empty FuncResult.
        /// </summary>
        public FuncResult<ObjItemBase> UpdateAttributesByPath(string path, ObjItemBase updateTarget)
        {
            var ret = new FuncResult<ObjItemBase>();
            command.UpdateAttributesByPath(path, updateTarget, (obj) =>
            {
                ret = obj;
            });
            return ret;
        }
        /// <summary>
        /// Same capture-without-wait pattern as UpdateAttributesByPath.
        /// </summary>
        public FuncResult<long> UpdateFileMaskByPath(string path, long fileMask)
        {
            var ret = new FuncResult<long>();
            command.UpdateFileMaskByPath(path, fileMask, (obj) =>
            {
                ret = obj;
            });
            return ret;
        }
        /// <summary>
        /// Same capture-without-wait pattern, applied across all items rather than by path.
        /// </summary>
        public FuncResult<long> ResetAllFileMasks()
        {
            var ret = new FuncResult<long>();
            command.ResetAllFileMasks((obj) =>
            {
                ret = obj;
            });
            return ret;
        }
    }
}
