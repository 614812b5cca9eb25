/*
 * Sends one lock or unlock request for a cloud file and turns the answer's fields into a
 * LockItemInfo. SendRequestToServer escapes the eight arguments into the query of the session URL.
 * When the answer arrives, GetValueFromServer or the end callback builds the value through
 * ReadLock. ReadLock takes the path, lock type and scope from the arguments and the rest from
 * mapResults. The end callback also fills in the value when the answer names a lock holder but no
 * value was produced.
 */
using System;
using TALRORO.APILibrary.API;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace WebDAVProxyCore.Data
{
    /// <summary>
    /// Locks or unlocks a cloud file (LockUnlockFile.aspx). Query: action=lock|unlock, filePath, lockType,
    /// lockScope, duration (minutes, 0 = the server's default), lockOwner, lockToken, byClientApp.
    /// The answer names the lock (RETURN_LOCKTOKEN, RETURN_OBJLOCKEDBY, RETURN_OBJOWNER, RETURN_OBJLOCKTIME,
    /// RETURN_OBJEXPIREATIONTIME), also when the status is 27 (locked by self) or 28 (locked by another user);
    /// 29 = already unlocked, 31 = no such path.
    /// </summary>
    public class APILockUnlockFile : APIBase<LockItemInfo>
    {
        private readonly string action;
        private readonly string path;
        private readonly string lockType;
        private readonly string lockScope;
        private readonly int duration;
        private readonly string lockOwner;
        private readonly string lockToken;
        private readonly string byClientApp;

        public APILockUnlockFile(string action, string path, string lockType, string lockScope, int duration, string lockOwner, string lockToken, string byClientApp)
        {
            this.action = action;
            this.path = path;
            this.lockType = lockType;
            this.lockScope = lockScope;
            this.duration = duration;
            this.lockOwner = lockOwner;
            this.lockToken = lockToken;
            this.byClientApp = byClientApp;
        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithSessionID(APIURLsPool.API_LockUnlockFile);
            string query = string.Format("action={0}&filePath={1}&lockType={2}&lockScope={3}&duration={4}&lockOwner={5}&lockToken={6}&byClientApp={7}",
                UriUtil.EscapeDataString(action, path, lockType, lockScope, duration, lockOwner ?? "", lockToken ?? "", byClientApp ?? ""));
            BeginSendRequest(url + "&" + query, "");
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            endRequestToServer(fRet, result =>
            {
                // When fRet succeeded but the result holds no lock while the answer names who
                // holds one, the lock is read from the answer anyway. The caller's callback then
                // gets the completed result.
                if (fRet.Result && result.ObjValue == null && mapResults.ContainsKey("RETURN_OBJLOCKEDBY"))
                {
                    result.ObjValue = ReadLock();
                }
                ActionCallback?.Invoke(result);
            });
        }

        protected override void GetValueFromServer(FuncResult<LockItemInfo> fres)
        {
            fres.Result = true;
            fres.ObjValue = ReadLock();
        }

        private LockItemInfo ReadLock()
        {
            string v;
            LockItemInfo item = new LockItemInfo();
            item.ObjPath = path;
            item.ObjName = TALRORO.Common.Util.FileSystemUtil.GetFileNameFromPath(path);
            item.LockToken = mapResults.TryGetValue("RETURN_LOCKTOKEN", out v) ? v : "";
            item.ObjLockedBy = mapResults.TryGetValue("RETURN_OBJLOCKEDBY", out v) ? v : "";
            item.ObjOwner = mapResults.TryGetValue("RETURN_OBJOWNER", out v) ? v : "";
            item.ObjLockType = lockType;
            item.ObjLockScope = lockScope;
            // The lock and expiry times are set only when the answer carries them; otherwise they
            // keep LockItemInfo's defaults.
            if (mapResults.TryGetValue("RETURN_OBJLOCKTIME", out v))
            {
                item.ObjLockTime = StringUtil.UTCStringFullToDate(v);
            }
            if (mapResults.TryGetValue("RETURN_OBJEXPIREATIONTIME", out v))
            {
                item.ObjExpirationTime = StringUtil.UTCStringFullToDate(v);
            }
            // LockStatus is 0 after an "unlock" action in any case and 1 for every other action;
            // for example "UNLOCK" gives 0 and "lock" gives 1.
            item.LockStatus = string.Compare(action, "unlock", true) == 0 ? 0 : 1;
            return item;
        }
    }
}
