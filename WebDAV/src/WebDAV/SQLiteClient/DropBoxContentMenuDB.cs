/*
 * Drop-box answers for the shell extensions, from the same local DBs as ShareDBFileReader: whether
 * a path is on a mapped drive of the logged-on user, and whether a folder there may get a file drop
 * box. A folder is a drop box when the table TALRORO_DropBoxes holds its row (per customer: the
 * folder's cloud path and its drop-box URL), which the desktop app writes; without a row the URL is
 * empty and IsDropBoxFolder is false.
 */
using System;
using System.Collections.Generic;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace WebDAV.SQLiteClient
{
    public class DropBoxContentMenuDB
    {
        private static string DATABASE_NAME = "TALRORO_DropBoxes";
        private static string DATABASE_CREATE = "create table if not exists " + DATABASE_NAME + " (CusID numeric, DropBoxPath nvarchar(1024) null COLLATE NOCASE, DropBoxURL nvarchar(1024) null, primary key (CusID, DropBoxPath));";

        private long custID = -1;
        private DBHelper dbHelper;

        public DropBoxContentMenuDB()
        {
            dbHelper = new DBHelper();
            if (!dbHelper.CheckTableExists(DATABASE_NAME))
            {
                dbHelper.ExecuteSQL(DATABASE_CREATE);
            }
        }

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
            IDictionary<string, object> data = new Dictionary<string, object>();
            data["@CusID"] = cust;
            data["@DropBoxPath"] = serverPath;
            string url = "";
            foreach (List<object> row in dbHelper.ExecuteReader("select DropBoxURL from " + DATABASE_NAME + " where CusID=@CusID and DropBoxPath=@DropBoxPath", data))
            {
                url = Convert.ToString(row[0]) ?? "";
            }
            return Tuple.Create(url, bShow, UtilitySQLiteCommands.IsSharePath(serverPath));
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
