/*
 * Drop-box answers for the shell extensions, from the same local DBs as ShareDBFileReader: whether
 * a path is on a mapped drive of the logged-on user, and whether a folder there may get a file drop
 * box. No table of the local DBs records drop boxes or their links, so a folder is known as a drop
 * box, and its link, only once such a record exists: until then the URL is empty and
 * IsDropBoxFolder is false.
 */
using System;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace WebDAV.SQLiteClient
{
    public class DropBoxContentMenuDB
    {
        private long custID = -1;

        /// <summary>
        /// Reads the logged-on user once for the calls up to CloseDB; calls without OpenDB read it each time.
        /// </summary>
        public void OpenDB()
        {
            custID = ShareDBFileReader.ReadCustomerID();
        }

        public void CloseDB()
        {
            custID = -1;
        }

        public bool IsPathInMappedDrive(string localPath)
        {
            return UtilitySQLiteCommands.IsPathInMappedDrive(localPath, CustomerID());
        }

        /// <summary>
        /// (drop-box link, may get a drop box, share path).
        /// </summary>
        public Tuple<string, bool, bool> GetDropboxInfo(string localPath)
        {
            long cust = CustomerID();
            string serverPath = UtilitySQLiteCommands.ConvertLocalPathtToServerPath(localPath, cust);
            if (string.IsNullOrEmpty(serverPath))
            {
                return Tuple.Create("", false, false);
            }
            ObjItemBase item = null;
            new DBObjItem(cust).SearchByPath(serverPath, (FuncResult<ObjItemBase> ret) => { item = ret.ObjValue; });
            bool bShow = item != null && item.ObjType == 0 && serverPath != "\\\\" && !UtilitySQLiteCommands.IsShareUserName(serverPath);
            return Tuple.Create("", bShow, UtilitySQLiteCommands.IsSharePath(serverPath));
        }

        public bool IsDropBoxFolder(string localPath)
        {
            return !string.IsNullOrEmpty(GetDropboxInfo(localPath).Item1);
        }

        private long CustomerID()
        {
            return custID >= 0 ? custID : ShareDBFileReader.ReadCustomerID();
        }
    }
}
