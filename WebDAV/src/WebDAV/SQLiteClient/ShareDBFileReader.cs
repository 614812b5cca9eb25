/*
 * Answers the shell extensions' questions about a local path on a mapped drive from the local DBs:
 * the logged-on user is the one in the settings file (read as LockCloudFileDB reads it), and the
 * item is its row in the metadata cache (DBObjItem, table TALRORO_FileFolders) with its ObjID,
 * Permission and ShareID. The cache keeps one ShareID per item, for a share and a publish alike.
 * Names the drive shows as rowid short names (prefix~ROWID.EXT, ROWID in base 36) are resolved
 * through the same table.
 */
using System;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace WebDAV.SQLiteClient
{
    public class ShareDBFileReader
    {
        public bool IsUserLoggedIn()
        {
            return ReadCustomerID() > 0;
        }

        /// <summary>
        /// (show share, the item has a share, permission, ObjID, share path, may be reshared).
        /// </summary>
        public Tuple<bool, bool, double, long, bool, bool> CanShareInStorageAndSharePath(string localPath, bool bFolder)
        {
            string serverPath;
            ObjItemBase item = GetItem(localPath, out serverPath);
            if (item == null)
            {
                return Tuple.Create(false, false, 0d, 0L, false, false);
            }
            bool bSharePath = UtilitySQLiteCommands.IsSharePath(serverPath);
            bool bShow = serverPath != "\\" && serverPath != "\\\\" && !UtilitySQLiteCommands.IsShareUserName(serverPath);
            bool bReshare = bSharePath && item.PermLevel >= PermissionLevel.FullAccess;
            return Tuple.Create(bShow, item.ShareID > 0, item.Permission, item.ObjID, bSharePath, bReshare);
        }

        public Tuple<bool, bool> IsSharedFile(string localPath)
        {
            var share = CanShareInStorageAndSharePath(localPath, false);
            return Tuple.Create(share.Item1, share.Item2);
        }

        public Tuple<bool, bool> IsPublishedFile(string localPath)
        {
            var share = CanShareInStorageAndSharePath(localPath, false);
            return Tuple.Create(share.Item1 && (!share.Item5 || share.Item6), share.Item2);
        }

        public Tuple<bool, bool, double, long> AllowToReshare(string localPath, bool bFolder)
        {
            var share = CanShareInStorageAndSharePath(localPath, bFolder);
            return Tuple.Create(share.Item6, share.Item2, share.Item3, share.Item4);
        }

        public Tuple<bool, bool, double, long> AllowToGetALink(string localPath, bool bFolder)
        {
            var share = CanShareInStorageAndSharePath(localPath, bFolder);
            return Tuple.Create(share.Item1 && (!share.Item5 || share.Item6), share.Item2, share.Item3, share.Item4);
        }

        public bool IsDos83Path(string localPath)
        {
            if (string.IsNullOrEmpty(localPath))
            {
                return false;
            }
            long rowId;
            foreach (string name in localPath.Split('\\', '/'))
            {
                if (TryDecodeRowIdShortName(name, out rowId))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The long server path of a path with rowid short names; null when a short name has no row.
        /// </summary>
        public string ResolveRowIdShortServerPath(string serverPath, long custID)
        {
            if (string.IsNullOrEmpty(serverPath))
            {
                return null;
            }
            DBObjItem db = new DBObjItem(custID);
            string resolved = serverPath.StartsWith("\\\\") ? "\\\\" : "\\";
            foreach (string name in serverPath.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                long rowId;
                if (!TryDecodeRowIdShortName(name, out rowId))
                {
                    resolved = UtilitySQLiteCommands.ServerPathCombine(resolved, name);
                    continue;
                }
                ObjItemBase item = null;
                db.SearchByRowId(rowId, (FuncResult<ObjItemBase> ret) => { item = ret.ObjValue; });
                if (item == null)
                {
                    return null;
                }
                if (string.Compare(FileSystemUtil.GetParnetFolderPath(item.ObjPath), resolved, true) != 0)
                {
                    // Another folder's row: the name is a real name that looks like a short one.
                    resolved = UtilitySQLiteCommands.ServerPathCombine(resolved, name);
                    continue;
                }
                resolved = item.ObjPath;
            }
            return resolved;
        }

        internal static long ReadCustomerID()
        {
            LockCloudFileDB settings = new LockCloudFileDB();
            settings.InitUserNameAndCusID();
            return settings.custID;
        }

        private ObjItemBase GetItem(string localPath, out string serverPath)
        {
            long custID = ReadCustomerID();
            serverPath = UtilitySQLiteCommands.ConvertLocalPathtToServerPath(localPath, custID);
            if (string.IsNullOrEmpty(serverPath))
            {
                return null;
            }
            if (IsDos83Path(localPath))
            {
                serverPath = ResolveRowIdShortServerPath(serverPath, custID) ?? serverPath;
            }
            ObjItemBase item = null;
            new DBObjItem(custID).SearchByPath(serverPath, (FuncResult<ObjItemBase> ret) => { item = ret.ObjValue; });
            return item;
        }

        /// <summary>
        /// A rowid short name is a base of at most 8 characters ending in '~' and 1 to 7 base-36 digits
        /// (upper case), with an extension of at most 3 characters.
        /// </summary>
        private static bool TryDecodeRowIdShortName(string name, out long rowId)
        {
            rowId = 0;
            int dot = name.LastIndexOf('.');
            string baseName = dot > 0 ? name.Substring(0, dot) : name;
            if (dot > 0 && (name.Length - dot - 1 < 1 || name.Length - dot - 1 > 3 || name.Substring(dot + 1).ToUpperInvariant() != name.Substring(dot + 1)))
            {
                return false;
            }
            int tilde = baseName.LastIndexOf('~');
            string digits = tilde < 0 ? "" : baseName.Substring(tilde + 1);
            if (baseName.Length > 8 || digits.Length < 1 || digits.Length > 7)
            {
                return false;
            }
            foreach (char c in digits)
            {
                int digit = c >= '0' && c <= '9' ? c - '0' : (c >= 'A' && c <= 'Z' ? c - 'A' + 10 : -1);
                if (digit < 0)
                {
                    return false;
                }
                rowId = rowId * 36 + digit;
            }
            return rowId > 0;
        }
    }
}
