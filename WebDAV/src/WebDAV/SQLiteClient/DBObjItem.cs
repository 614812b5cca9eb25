/*
 * Keeps a per-user SQLite cache of file and folder entries in one table keyed by user and path,
 * and offers insert, merge, query, move, rename and delete operations on it. The first
 * construction in a process creates the table or adds missing columns. Inserts go through
 * InsertOneObjItem's batch call, and most other writes are UPDATE or DELETE statements built as
 * text. Reads go through GetListByCommand, which turns rows selected with QUERY_FIELD into
 * ObjItemBase objects by column position. Methods that move rows set ParentID to the stable hash
 * of the lowercased parent folder path, the same key MergeObjItems uses to find a folder's
 * children.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace WebDAV.SQLiteClient
{
    /// <summary>
    /// Each instance works for the user ID given to its constructor. All reads, updates and deletes
    /// except SearchBySyncStatus add a currentUserID condition for that ID, while inserts take the
    /// user column from each item's Uid.
    /// </summary>
    public class DBObjItem
    {
        /// <summary>
        /// This is the same object as DBHelper.dbLock, so the locked methods here wait on any other
        /// code that locks it. Monitor locks are reentrant, so a locked method may call another
        /// locked method on the same thread.
        /// </summary>
        private static readonly object locker = DBHelper.dbLock;

        //table name for user.
        private static string DATABASE_NAME = "TALRORO_FileFolders";

        //create the table
        private static string DATABASE_CREATE = "create table if not exists " + DATABASE_NAME
                                              + " (CreateTime nvarchar(20) null, CreatorID NUMERIC, Md5Code nvarchar(50) null COLLATE NOCASE, ModifyTime  nvarchar(20) null, "
                                              + "ObjID NUMERIC, ObjName nvarchar(256) null COLLATE NOCASE, ObjPath nvarchar(1024) null COLLATE NOCASE,ObjCaption nvarchar(256) null COLLATE NOCASE, ObjDescr nvar(512) null COLLATE NOCASE, ObjSize NUMERIC, "
                                              + "ObjType integer, Permission integer, ShareID NUMERIC,SubFilesCount integer, SubFoldersCount integer, RefreshTime nvarchar(20), "
                                              + "ParentID NUMERIC, currentUserID numeric, SyncStatus integer, "
                                              + "Attributes integer, FileMask NUMERIC DEFAULT 0, "
                                              + "primary key (currentUserID, ObjPath));";

        //index for user
        private static string DATABASE_INDEX2 = "CREATE INDEX If NOT EXISTS ParentIDAndCurrentUserID_INDEX ON " + DATABASE_NAME + "(parentID, currentUserID);";
        /// <summary>
        /// Declared with the same NOCASE collation as the ObjPath column and paired with
        /// currentUserID, the two columns that most queries here filter on.
        /// </summary>
        private static string DATABASE_INDEX4_1 = "CREATE INDEX If not exists PathAndCurrentUserID_INDEX2 ON " + DATABASE_NAME + " (ObjPath COLLATE NOCASE, currentUserID asc)";
        /// <summary>
        /// Covers the ObjID column that SearchByObjId, UpdateObjItemById, UpdateRefTime and the
        /// private UpdateParentPath filter on.
        /// </summary>
        private static string DATABASE_INDEX5 = "CREATE INDEX If not exists ObjIDNew_INDEX ON " + DATABASE_NAME + " (ObjID asc)";
        
        /// <summary>
        /// This column order is the contract with GetListByCommand, which reads each row by
        /// position. Index 0 is CreateTime, 16 ObjCaption, 19 Attributes, 20 FileMask and 21 the
        /// implicit rowid, so any reordering here must be mirrored there.
        /// </summary>
        private static string QUERY_FIELD = "CreateTime, CreatorID, Md5Code, ModifyTime, ObjID, ObjName, ObjPath,ObjSize, ObjType, "
                                            + "Permission, ShareID,SubFilesCount, SubFoldersCount, RefreshTime, parentID, currentUserID, "
                                            + "ObjCaption, ObjDescr, SyncStatus, Attributes, FileMask, rowid";

        // One-time schema bootstrap guard.
        private static volatile bool _dbInitialized = false;

        /// <summary>
        /// Created per instance; the constructor passes autoReleasePool straight to it.
        /// </summary>
        private DBHelper dbHelper;
        private long custID;

        /// <summary>
        /// Convenience overload that passes false for autoReleasePool.
        /// </summary>
        public DBObjItem(long _custID)
            :this(_custID, false)
        {           
        }

        /// <summary>
        /// Builds the helper and records the user, then runs EnsureSchema with double-checked
        /// locking. The volatile flag lets later constructions skip the lock, and the second check
        /// inside the lock stops two threads that both saw false from migrating twice.
        /// </summary>
        public DBObjItem(long _custID, bool autoReleasePool)
        {
            dbHelper = new DBHelper(autoReleasePool);
            this.custID = _custID;
            // Schema migration is idempotent and may issue DDL that takes the DB
            // write lock. Run it once per process.
            if (!_dbInitialized)
            {
                lock (locker)
                {
                    if (!_dbInitialized)
                    {
                        // If EnsureSchema throws (only from its table check or create branch,
                        // which sit outside its try), the flag stays false and the next
                        // construction tries again. Errors in the upgrade branch are logged inside
                        // EnsureSchema, and the flag is still set.
                        EnsureSchema();
                        _dbInitialized = true;
                    }
                }
            }
        }

        /// <summary>
        /// Creates the file/folder table if it does not exist; otherwise verifies
        /// that pre-existing tables (created by an older app version) carry the
        /// columns this build expects (e.g. Attributes, FileMask) and patches
        /// them in via ALTER TABLE when missing.
        /// </summary>
        private void EnsureSchema()
        {
            // On a new database the CREATE text already has Attributes and FileMask, so the column
            // checks below matter only for tables that already exist. The primary key
            // (currentUserID, ObjPath) uses the NOCASE collation of ObjPath, so a second row for
            // the same user whose path differs only in case fails to insert.
            if (!dbHelper.CheckTableExists(DATABASE_NAME))
            {
                // Fresh install — create at the latest schema and bail out.
                dbHelper.ExecuteSQL(DATABASE_CREATE);
                dbHelper.ExecuteSQL(DATABASE_INDEX2);
                dbHelper.ExecuteSQL(DATABASE_INDEX4_1);
                dbHelper.ExecuteSQL(DATABASE_INDEX5);
                return;
            }

            // Existing table — make sure the schema is up-to-date.
            try
            {
                // PRAGMA table_info returns rows of (cid, name, type, notnull,
                // default, pk); column [1] is the column name.
                string pragmaSql = "PRAGMA table_info(" + DATABASE_NAME + ")";
                // Each returned row describes one column, so a missing Attributes or FileMask row
                // means that column has to be added. The name match is exact and case-sensitive.
                var rows = dbHelper.ExecuteReader(pragmaSql, null);
                bool hasAttributes = false;
                bool hasFileMask = false;
                if (rows != null)
                {
                    foreach (var r in rows)
                    {
                        if (r[1].ToString() == "Attributes") hasAttributes = true;
                        else if (r[1].ToString() == "FileMask") hasFileMask = true;
                    }
                }

                // ADD COLUMN with DEFAULT 0 gives every existing row a 0 in the new column.
                if (!hasAttributes)
                {
                    string alterSql = "ALTER TABLE " + DATABASE_NAME + " ADD COLUMN Attributes integer DEFAULT 0";
                    dbHelper.ExecuteSQL(alterSql);
                }

                if (!hasFileMask)
                {
                    string alterSql = "ALTER TABLE " + DATABASE_NAME + " ADD COLUMN FileMask NUMERIC DEFAULT 0";
                    dbHelper.ExecuteSQL(alterSql);
                }
            }
            catch (Exception ex)
            {
                // Upgrade failures are only logged, so construction carries on with whatever
                // columns the table has.
                LogUtil.LogError(ex);
            }
        }

        /// <summary>
        /// Wraps a single item in a one-element list with .part filtering off, so single inserts
        /// share the batch code.
        /// </summary>
        private bool InsertOneObjItem(ObjItemBase item)
        {
            return InsertOneObjItem(new List<ObjItemBase> { item }, false);
        }

        /// <summary>
        /// Feeds the items to DBHelper.BatchInsert through a supplier lambda. Each call of the
        /// lambda returns one parameter dictionary, or null when it has no item to give; a null
        /// element in the list also makes it return null.
        /// </summary>
        private bool InsertOneObjItem(List<ObjItemBase> items, bool filterPartFile = false)
        {
            string sql = "INSERT INTO " + DATABASE_NAME +
                         "(CreateTime, CreatorID, Md5Code, ModifyTime, ObjID, ObjName, ObjPath,ObjSize, ObjType, Permission, ShareID,SubFilesCount, SubFoldersCount, RefreshTime, parentID, currentUserID, ObjCaption, ObjDescr, SyncStatus, Attributes, FileMask) " +
                         "VALUES(@CreateTime, @CreatorID, @Md5Code, @ModifyTime, @ObjID, @ObjName, @ObjPath,@ObjSize, @ObjType, @Permission, @ShareID,@SubFilesCount, @SubFoldersCount, @RefreshTime, @ParentID, @currentUserID, @ObjCaption, @ObjDescr, @SyncStatus, @Attributes, @FileMask);";

            // Lists every parameter the INSERT names, with placeholder values. The per-row
            // dictionaries built below fill each of these keys, so a column added to the statement
            // needs an entry both here and in the lambda.
            IDictionary<string, object> template = new Dictionary<string, object>();
            template.Add("@CreateTime", "");
            template.Add("@CreatorID", "");
            template.Add("@Md5Code", "");
            template.Add("@ModifyTime", "");
            template.Add("@ObjID", 0);
            template.Add("@ObjName", "");
            template.Add("@ObjPath", "");
            template.Add("@ObjSize", 0);
            template.Add("@ObjType", 0);
            template.Add("@Permission", 0);
            template.Add("@ShareID", 0);
            template.Add("@SubFilesCount", 0);
            template.Add("@SubFoldersCount", 0);
            template.Add("@ParentID", 0);
            template.Add("@RefreshTime", "");
            template.Add("@currentUserID", 0);
            template.Add("@ObjCaption", "");
            template.Add("@ObjDescr", "");
            template.Add("@SyncStatus", 0);
            template.Add("@Attributes", 0);
            template.Add("@FileMask", 0);

            // The lambda captures this counter and advances it across calls, so each call resumes
            // after the last item it returned. It is never reset, so the list is walked only once.
            int seq = 0;
            dbHelper.BatchInsert(sql, template,
                () =>
                {
                    ObjItemBase item = null;

                    // Skips .part entries without returning. For example, with filtering on, the
                    // items [a.part, b.txt] make the first call advance seq to 2 and return the
                    // row for b.txt.
                    while (seq < items.Count)
                    {
                        item = items[seq++];
                        if (item == null)
                            break;

                        // The match ignores case, so names ending in .PART are skipped too. With
                        // filterPartFile off, the name is not examined.
                        if (filterPartFile && item.ObjName.EndsWith(".part", StringComparison.OrdinalIgnoreCase))
                        {
                            item = null;
                            continue;
                        }

                        break;
                    }

                    // Reached when the list is exhausted, when the element at seq was null, or
                    // when all remaining items were .part files.
                    if (item == null)
                    {
                        return null;
                    }

                    IDictionary<string, object> data = new Dictionary<string, object>();
                    // Dates are written through DateToStringUSFormat. GetObjItmesByConditions
                    // slices this stored text by character position, so the written layout must
                    // not change.
                    data["@CreateTime"] = StringUtil.DateToStringUSFormat(item.CreateTime);
                    data["@CreatorID"] = item.CreatorID;
                    data["@Md5Code"] = item.Md5Code;
                    data["@ModifyTime"] = StringUtil.DateToStringUSFormat(item.ModifyTime);
                    data["@ObjID"] = item.ObjID;
                    data["@ObjName"] = item.ObjName;
                    data["@ObjPath"] = item.ObjPath;
                    data["@ObjSize"] = item.ObjSize;
                    data["@ObjType"] = item.ObjType;
                    data["@Permission"] = item.Permission;
                    data["@ShareID"] = item.ShareID;
                    data["@SubFilesCount"] = item.SubFilesCount;
                    data["@SubFoldersCount"] = item.SubFolderCount;
                    data["@ParentID"] = item.ParentID;
                    data["@RefreshTime"] = StringUtil.DateToStringUSFormat(item.RefTime);
                    // The user column comes from the item's Uid, not from this instance's custID.
                    // The caller must set Uid for the row to be found by this instance's
                    // user-scoped queries.
                    data["@currentUserID"] = item.Uid;
                    data["@ObjCaption"] = item.ObjCaption;
                    data["@ObjDescr"] = item.ObjDescr;
                    data["@SyncStatus"] = (int)item.SyncStatus;
                    
                    // Read by reflection on the runtime type, so a subclass that declares
                    // Attributes is honoured. A zero or null value falls back to 32 for ObjType 1
                    // and 16 for anything else.
                    PropertyInfo prop = item.GetType().GetProperty("Attributes");
                    if (prop != null)
                    {
                        object val = prop.GetValue(item);
                        // The unboxing cast needs the property to hold an int; a value of any
                        // other type throws InvalidCastException inside the supplier.
                        int attrVal = val != null ? (int)val : 0;
                        if (attrVal == 0)
                        {
                            attrVal = item.ObjType == 1 ? 32 : 16; // file=32, folder=16
                        }
                        data["@Attributes"] = attrVal;
                    }
                    else
                    {
                        data["@Attributes"] = item.ObjType == 1 ? 32 : 16;
                    }
                    
                    data["@FileMask"] = item.FileMask;

                    return data;
                }
            );

            // Returns true whenever BatchInsert returns normally. Failures show up only as
            // exceptions, which AddDBObjItem and AddDBObjItems turn into a false result.
            return true;
        }

        /// <summary>
        /// Inserts the root entry at path \ with ObjID 1 unless this user already has a row with
        /// that name and path. Checking first avoids a primary-key clash on (currentUserID, \).
        /// RefTime is set to a fixed past value rather than now.
        /// </summary>
        public void CreateRootFile()
        {
            ObjItemBase rootfile = SearchFolderByNamePath("My Storage", @"\");

            if (rootfile != null)
            {
                return;
            }
            // Attributes and ObjType are not set here, so InsertOneObjItem derives the stored
            // attribute value from the default ObjType.
            ObjItemBase file = new ObjItemBase()
            {
                CreateTime = DateTime.Now,
                CreatorID = custID,
                ModifyTime = DateTime.Now,
                ObjID = 1,
                ObjPath = @"\",
                ObjName = "My Storage",
                ParentID = 0,
                RefTime = new DateTime(1970, 1, 1),
                ObjSize = 0,
                Uid = custID,
                Permission = 7,
            };
            InsertOneObjItem(file);
        }

        /// <summary>
        /// Follows the same pattern for the share root at path \\ with ObjID 2 and Permission 3,
        /// looked up first by its fixed name.
        /// </summary>
        public void CreateShareRootFile()
        {
            ObjItemBase rootfile = SearchFolderByNamePath("WellaNoShare", @"\\");
            if (rootfile != null)
            {
                return;
            }

            // ParentID is the stable hash of \, the root's path. No lowercasing is needed because
            // \ has no letters, so this equals the key MergeObjItems computes for the root folder.
            ObjItemBase file = new ObjItemBase()
            {
                CreateTime = DateTime.Now,
                CreatorID = custID,
                ModifyTime = DateTime.Now,
                ObjID = 2,
                ObjName = "WellaNoShare",
                ObjPath = @"\\",
                ParentID = @"\".GetStableHashCode(),
                RefTime = new DateTime(1970, 1, 1),
                ObjSize = 0,
                Uid = custID,
                Permission = 3
            };
            InsertOneObjItem(file);
        }

        /// <summary>
        /// Inserts one item under the lock and reports through the callback. ObjValue is 1 on
        /// success; on an exception it is 0 and Description holds the exception text. The callback
        /// runs while the lock is still held.
        /// </summary>
        public void AddDBObjItem(ObjItemBase item, Action<FuncResult<int>> callback)
        {
            lock (locker)
            {
                FuncResult<int> result = new FuncResult<int>();
                try
                {
                    result.Result = InsertOneObjItem(item);
                    result.ObjValue = 1;
                }
                catch (Exception ex)
                {
                    result.Result = false;
                    result.Description = ex.ToString();
                    result.ObjValue = 0;
                    LogUtil.LogError(ex);
                }
                
                if (callback != null)
                    callback(result);
            }
        }

        /// <summary>
        /// Merge the file/folder items with local database. This assume all items in the list has the same parent ID. It only updates items with same parent ID
        /// if item under parentID does not exist remotely, it will be deleted locally.
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public Boolean MergeObjItems(List<ObjItemBase> list, string parentPath)
        {
            // Runs the whole merge under the lock and catches no exceptions. For each folder in
            // the list (ObjType 0), its stored children are marked, then matched and refreshed
            // from the list, then any still marked are deleted. As a result, local children
            // missing from the list disappear.
            lock (locker)
            {
                string sql = null;
                var dirs = list.FindAll((ObjItemBase obj) => obj.ObjType == 0).ToList();
                foreach (var diritem in dirs)
                {
                    // The key under which this folder's children are stored. For example, a folder
                    // \Docs gives the stable hash of \docs, which must equal the ParentID the
                    // caller set on each child.
                    long pID = diritem.ObjPath.ToLower().GetStableHashCode();
                    // ObjID -101 serves as a marker here. Every existing child of this folder gets
                    // it, and the per-item UPDATE below overwrites it with the real ObjID, so only
                    // rows the list did not mention keep it.
                    sql = "Update " + DATABASE_NAME + " set ObjID=-101 where ParentID=" + pID + " and currentUserID=" + this.custID;
                    var rows = this.dbHelper.ExecuteSQL(sql);

                    // Picks list items by ParentID, not by path. An item reaches this loop only if
                    // its ParentID equals pID; items of other folders in the same list are handled
                    // on their own folder's pass.
                    var newents = list.FindAll(obj => obj.ParentID == pID).ToList();
                    foreach (var obj in newents)
                    {
                        // Rows are matched by ParentID plus ObjName (a NOCASE column), and
                        // ParentID is written back unchanged. For files (ObjType 1) RefreshTime
                        // becomes now; for other types the SQL assigns RefreshTime to itself,
                        // keeping the stored value.
                        sql = "Update " + DATABASE_NAME +
                              " set " +
                              " ObjID= " + obj.ObjID +
                              ", Md5Code= " + DBHelper.ToSqlStrValue(obj.Md5Code) +
                              ", ModifyTime= " + DBHelper.ToSqlStrValue(StringUtil.DateToStringUSFormat(obj.ModifyTime)) +
                              ", ObjName= " + DBHelper.ToSqlStrValue(obj.ObjName) +
                              ", ObjSize= " + obj.ObjSize +
                              ", SubFilesCount= " + obj.SubFilesCount +
                              ", SubFoldersCount= " + obj.SubFolderCount +
                              ", ParentID= " + obj.ParentID +
                              ", RefreshTime= " + (obj.ObjType == 1 ? DBHelper.ToSqlStrValue(StringUtil.DateToStringUSFormat(DateTime.Now)) : "RefreshTime") +
                              ", ObjCaption= " + DBHelper.ToSqlStrValue(obj.ObjCaption) +
                              ", ObjDescr= " + DBHelper.ToSqlStrValue(obj.ObjDescr) +
                              " Where ParentID=" + pID + " and ObjName=" + DBHelper.ToSqlStrValue(obj.ObjName) +
                              " and currentUserID=" + this.custID;
                        rows = this.dbHelper.ExecuteSQL(sql);
                        // No row matched, so the item is new locally and goes through
                        // InsertOneObjItem, which uses the item's own path and Uid for the primary
                        // key.
                        if (rows == 0)
                        {
                            //insert
                            this.InsertOneObjItem(obj);
                            LogUtil.LogInfo("Merge items with db, insert a new file or folder name=" + obj.ObjName + ", parentpath=" + diritem.ObjPath);
                        }
                        else
                        {
                            LogUtil.LogInfo("Merge items with db, updated name=" + obj.ObjName + ", parentpath=" + diritem.ObjPath);
                        }
                    }//foreach

                    //delete
                    sql = "Delete from " + DATABASE_NAME + " where ObjID=-101 and ParentID=" + pID + " and currentUserID=" + this.custID;
                    // Removes the children that still carry the marker, that is, those the list no
                    // longer contains, and logs how many were removed.
                    rows = this.dbHelper.ExecuteSQL(sql);
                    LogUtil.LogInfo("Merge items with db, deleted total=" + rows + ", parentpath=" + diritem.ObjPath);

                    //update refresh time.
                    sql = "Update " + DATABASE_NAME + " set " +
                       " RefreshTime= " + DBHelper.ToSqlStrValue(StringUtil.DateToStringUSFormat(DateTime.Now)) +
                       " Where ParentID=" + pID + " and ObjName=" + DBHelper.ToSqlStrValue(diritem.ObjName) +
                       " and currentUserID=" + this.custID;
                    // Sets RefreshTime to now on rows under pID whose name equals the folder
                    // item's own name. The affected-row count is not checked.
                    rows = this.dbHelper.ExecuteSQL(sql);
                }//foreach
            }//lock

            // Always true when the method returns normally; a failing statement throws out of the
            // method instead.
            return true;
        }

        /// <summary>
        /// Inserts the whole list under the lock. On success ObjValue is the list passed in,
        /// including any .part items the insert skipped. The callback runs while the lock is held.
        /// </summary>
        public void AddDBObjItems(List<ObjItemBase> list, bool filterPartFile, Action<FuncResult<List<ObjItemBase>>> callback)
        {
            lock (locker)
            {
                FuncResult<List<ObjItemBase>> result = new FuncResult<List<ObjItemBase>>();
                try
                {
                    InsertOneObjItem(list, filterPartFile);
                    result.Result = true;
                    result.ObjValue = list;
                }
                catch (Exception ex)
                {
                    result.Result = false;
                    result.Description = ex.ToString();
                    result.ObjValue = null;
                    LogUtil.LogError(ex);
                }
                
                if (callback != null)
                {
                    callback (result);
                }
            }
        }

        /// <summary>
        /// Removes every row of this user whose ParentID equals PId, without taking the lock.
        /// Result is true only if at least one row was removed, and ObjValue carries the count.
        /// </summary>
        public void DeleteByParentid(long PId, Action<FuncResult<int>> callback)
        {
            FuncResult<int> result = new FuncResult<int>();
            try
            {
                string commandText = "Delete from " + DATABASE_NAME + " where ParentID=" + PId + " and currentUserID=" + this.custID;
                int rows = this.dbHelper.ExecuteSQL(commandText);
                result.Result = rows>0;
                result.ObjValue = rows;
            }
            catch (Exception ex)
            {
                result.Result = false;
                result.Description = ex.ToString();
                result.ObjValue = 0;
                LogUtil.LogError(ex);
            }
            if (callback != null)
                callback(result);
        }

        /// <summary>
        /// Deletes by exact path, which ignores case because ObjPath is NOCASE. Runs without the
        /// lock; Result is true only when a row was removed.
        /// </summary>
        public void DeleteByPath(string path, Action<FuncResult<int>> callBack)
        {
            FuncResult<int> result = new FuncResult<int>();
            try
            {
                string commandText = "Delete from " + DATABASE_NAME + " where ObjPath=" + DBHelper.ToSqlStrValue(path) + " and currentUserID=" + this.custID;
                int rows = this.dbHelper.ExecuteSQL(commandText);
                result.Result = rows > 0;
                result.ObjValue = rows;
            }
            catch (Exception ex)
            {
                result.Result = false;
                result.Description = ex.ToString();
                result.ObjValue = 0;
                LogUtil.LogError(ex);
            }
            if (callBack != null)
                callBack(result);
        }

        /// <summary>
        /// 只删除未成功传输的条目 (SyncStatus > 0)
        /// </summary>
        /// <param name="path"></param>
        public FuncResult<int> DeleteByPathWithStrict(string path)
        {
            FuncResult<int> result = new FuncResult<int>();
            try
            {
                // The same exact-path delete, limited to rows whose SyncStatus is above 0, so rows
                // at 0 are kept.
                string commandText = "Delete from " + DATABASE_NAME + " where ObjPath=" + DBHelper.ToSqlStrValue(path) + " and currentUserID=" + this.custID + " and SyncStatus > 0";
                int rows = this.dbHelper.ExecuteSQL(commandText);
                result.Result = rows > 0;
                result.ObjValue = rows;
            }
            catch (Exception ex)
            {
                result.Result = false;
                result.Description = ex.ToString();
                result.ObjValue = 0;
                LogUtil.LogError(ex);
            }
            return result;
        }

        /// <summary>
        /// Variant that deletes only rows whose SyncStatus equals the given value, taken as its
        /// integer form.
        /// </summary>
        public FuncResult<int> DeleteByPathWithStrict(string path, SyncStatus syncStatus)
        {
            FuncResult<int> result = new FuncResult<int>();
            try
            {
                string commandText = "Delete from " + DATABASE_NAME + " where ObjPath=" + DBHelper.ToSqlStrValue(path) + " and currentUserID=" + this.custID + " and SyncStatus=" + (int)syncStatus;
                int rows = this.dbHelper.ExecuteSQL(commandText);
                result.Result = rows > 0;
                result.ObjValue = rows;
            }
            catch (Exception ex)
            {
                result.Result = false;
                result.Description = ex.ToString();
                result.ObjValue = 0;
                LogUtil.LogError(ex);
            }
            return result;
        }

        /// <summary>
        /// Prefix delete: every path that starts with keyWords goes, so \A removes \A, \A\b and
        /// \Ab. Quotes are doubled so the literal stays closed, but % and _ in keyWords still act
        /// as LIKE wildcards. Result is true even when nothing matched.
        /// </summary>
        public void DeleteByHasKeyWordsPath(string keyWords, Action<FuncResult<bool>> callback)
        {
            FuncResult<bool> result = new FuncResult<bool>();
            try
            {
                string commandText = "Delete from " + DATABASE_NAME + " where ObjPath like '" + keyWords.Replace("'","''") + "%' and currentUserID=" + this.custID;
                int rows = this.dbHelper.ExecuteSQL(commandText);
                result.Result = true;
            }
            catch (Exception ex)
            {
                result.Result = false;
                result.Description = ex.ToString();
                LogUtil.LogError(ex);
            }
            if (callback != null)
                callback (result);
        }


        /// <summary>
        /// Delete all files and folders in the database.
        /// </summary>
        /// <param name="callback"></param>
        public void DeleteAllFileFolders(Action<FuncResult<bool>> callback)
        {
            FuncResult<bool> result = new FuncResult<bool>();
            try
            {
                // Result is true even when no row was removed; only an exception makes it false.
                // No lock is taken.
                string commandText = "Delete from " + DATABASE_NAME + " where currentUserID=" + this.custID;
                int rows = this.dbHelper.ExecuteSQL(commandText);
                result.Result = true;
            }
            catch (Exception ex)
            {
                result.Result = false;
                result.Description = ex.ToString();
                LogUtil.LogError(ex);
            }
            if (callback != null)
                callback(result);
        }

        /// <summary>
        /// Delete all the file / folder that current use has with specified status
        /// </summary>
        /// <param name="callback"></param>
        public void DeleteAllFileFoldersBySyncStatus(int status, Action<FuncResult<bool>> callback)
        {
            FuncResult<bool> result = new FuncResult<bool>();
            try
            {
                // status is concatenated as an integer. On success the deleted count and the SQL
                // text are logged.
                string commandText = "Delete from " + DATABASE_NAME + " where currentUserID=" + this.custID + " and SyncStatus=" + status;
                int rows = this.dbHelper.ExecuteSQL(commandText);
                LogUtil.LogInfo($"Purge db successfully, deleted_count={rows}, sql={commandText}");
                result.Result = true;
            }
            catch (Exception ex)
            {
                result.Result = false;
                result.Description = ex.ToString();
                LogUtil.LogError(ex);
            }
            if (callback != null)
                callback(result);
        }

        /// <summary>
        /// Direct lookup by stored ParentID. An empty list with Result true means no children were
        /// found.
        /// </summary>
        public void GetObjItemsByParentId(long PId, Action<FuncResult<List<ObjItemBase>>> callback)
        {
            FuncResult<List<ObjItemBase>> result = new FuncResult<List<ObjItemBase>>();
            try
            {
                string commandText = "select " + QUERY_FIELD + " from " + DATABASE_NAME + " where ParentID = " + PId + " and currentUserID=" + this.custID;
                List<ObjItemBase> list = GetListByCommand(commandText);

                result.ObjValue = list;
                result.Result = true;
            }
            catch (Exception ex)
            {
                result.Result = false;
                result.Description = ex.ToString();
                result.ObjValue = null;
                LogUtil.LogError(ex);
            }
            if (callback != null)
                callback(result);
        }

        /// <summary>
        /// 带搜索条件的列表查询
        /// </summary>
        /// <param name="path">当前路径</param>
        /// <param name="searchName">搜索查询字符xx*</param>
        /// <param name="minSize">最小文件</param>
        /// <param name="maxSize">最大文件</param>
        /// <param name="ModifyTimeStart">最小修改时间 格式 yyyy-MM-dd hh:mm:ss.SSS</param> 
        /// <param name="ModifyTimeEnd">最大修改时间 格式 yyyy-MM-dd hh:mm:ss.SSS</param>
        /// <param name="callback"></param>
        public void GetObjItmesByConditions(
            string path, string searchName,
            int minSize, int maxSize,
            string modifyTimeStart, 
            string ModifyTimeEnd,
            Action<FuncResult<List<ObjItemBase>>> callback)
        {
            FuncResult<List<ObjItemBase>> result = new FuncResult<List<ObjItemBase>>();
            try
            {
                #region 文件大小查询条件
                string sizeCondition = "";
                // Applied only when both bounds are non-negative and max is strictly greater than
                // min. BETWEEN includes both ends, so 0 and 100 keep sizes 0 through 100, while
                // equal bounds drop the size filter entirely.
                if (maxSize >= 0 && minSize >= 0 && maxSize > minSize)
                {
                    sizeCondition = $" AND ObjSize BETWEEN {minSize} AND {maxSize}";
                }
                #endregion

                #region 文件修改时间查询条件
                string timeCondition = "";
                // Both bounds are required. The SUBSTR positions below read month at 1, day at 4,
                // year at 7, time at 12 and milliseconds at 21, and rebuild them as yyyy-MM-dd
                // HH:mm:ss.fff. The comparison is textual, so the bounds must use that rebuilt
                // layout with zero-padded fields.
                if (!string.IsNullOrEmpty(modifyTimeStart) && !string.IsNullOrEmpty(ModifyTimeEnd))
                {
                    // 数据库按 MM-dd-yyyy HH:mm:ss.fff 格式存储, 需要转换成 yyyy-MM-dd HH:mm:ss.fff 再比较
                    timeCondition = $" AND TRIM(SUBSTR(Modifytime, 7, 4) || '-' || " +
                                    $"SUBSTR(Modifytime, 1, 2) || '-' ||" +
                                    $"SUBSTR(Modifytime, 4, 2) || ' ' ||" +
                                    $"SUBSTR(Modifytime, 12, 8) || '.' ||" +
                                    $"SUBSTR(Modifytime, 21, 3)) " +
                                    $"BETWEEN {DBHelper.ToSqlStrValue(modifyTimeStart)} AND {DBHelper.ToSqlStrValue(ModifyTimeEnd)}";
                }
                #endregion

                #region 学出搜索条件 
                // The path filter is a prefix match. It returns the path itself and everything
                // below it, and also siblings whose names start with the same text.
                var searchPath = path + "%";
                string pathCondition = "ObjPath LIKE " + DBHelper.ToSqlStrValue(searchPath);
                string searchNameCondition = " ";
                if (!string.IsNullOrEmpty(searchName))
                {
                    // Each * becomes %, and the whole term is wrapped in %, so rep*2 becomes
                    // %rep%2% and matches the term anywhere in the name. ? is not translated.
                    var dosToLike = "%" + searchName.Replace("*","%") + "%";
                    searchNameCondition = "ObjName LIKE " + DBHelper.ToSqlStrValue(dosToLike) + " AND ";
                }
                #endregion

                // Clauses are joined in a fixed order. The optional name clause ends in AND so it
                // can come before the path clause, and the time and size clauses each begin with
                // AND.
                string commandText =
                    "select " + QUERY_FIELD +
                    " from " + DATABASE_NAME +
                    " where " + searchNameCondition + 
                    pathCondition + 
                    timeCondition + 
                    sizeCondition +
                    " and currentUserID=" + this.custID;
                LogUtil.LogInfo("[DBSQL] - GetObjItmesByConditions:" + commandText);

                List<ObjItemBase> list = GetListByCommand(commandText);
                result.ObjValue = list;
                result.Result = true;
            }
            catch (Exception ex)
            {
                result.Result = false;
                result.Description = ex.ToString();
                result.ObjValue = null;
                LogUtil.LogError(ex);
            }
            if (callback != null)
                callback(result);
        }

        /// <summary>
        /// Lists the direct children of parentPath for this user, optionally filtered by a
        /// DOS-style name pattern and capped at topX rows.
        /// </summary>
        public void GetObjItemsByParentPath(string parentPath, Action<FuncResult<List<ObjItemBase>>> callback, int topX, string searchPattern = null)
        {
            // Ensures the LIKE pattern has exactly one separator: \Docs becomes \Docs\%, and a
            // path already ending in \, such as the root, just gets %.
            string appendPath = parentPath.EndsWith(@"\", StringComparison.OrdinalIgnoreCase) ? "%" : @"\%";

            FuncResult<List<ObjItemBase>> result = new FuncResult<List<ObjItemBase>>();
            try
            {
                string commandText = "select " + QUERY_FIELD + " from " + DATABASE_NAME + " where ObjPath like " + DBHelper.ToSqlStrValue(parentPath + appendPath) + " and ObjPath not like " + DBHelper.ToSqlStrValue(parentPath + appendPath + @"\%");

                //RootPath
                if (parentPath == @"\" || parentPath == @"\\")
                {
                    // A root's own path also fits its LIKE pattern (\ matches \% with % empty), so
                    // the root row itself is excluded explicitly.
                    commandText += " and ObjPath != " + DBHelper.ToSqlStrValue(parentPath);
                }

                commandText += " and currentUserID=" + this.custID;

                // File-name filter: DOS-style * and ? are translated into LIKE's % and _,
                // with any literal % / _ / \ escaped for the ESCAPE clause.
                if (!string.IsNullOrEmpty(searchPattern))
                {
                    // ESCAPE applies only to this LIKE, so the path patterns above still treat
                    // backslash as an ordinary character.
                    commandText += " and ObjName like " + DBHelper.ToSqlStrValue(ToSqliteLikePattern(searchPattern))
                                   + @" escape '\'";
                }

                // Zero or a negative topX returns all rows. No ORDER BY is given, so SQLite
                // decides which rows survive the limit.
                if (topX > 0)
                {
                    commandText += " limit " + topX;
                }

                List<ObjItemBase> list = GetListByCommand(commandText);

                result.ObjValue = list;
                result.Result = true;
            }
            catch (Exception ex)
            {
                result.Result = false;
                result.Description = ex.ToString();
                result.ObjValue = null;
                LogUtil.LogError(ex);
            }
            if (callback != null)
                callback(result);
        }

        /// <summary>
        /// Convert a DOS-style wildcard pattern (* and ?) into an SQLite LIKE pattern.
        /// Pre-escapes \ % _ using the same escape character the caller uses
        /// in the ESCAPE clause, then maps the wildcards onto LIKE's wildcards.
        /// </summary>
        private static string ToSqliteLikePattern(string dosPattern)
        {
            // Builds the pattern one character at a time. For example, a*_b? becomes a%\_b_, where
            // the escaped underscore matches only a literal underscore.
            var sb = new System.Text.StringBuilder(dosPattern.Length);
            foreach (char c in dosPattern)
            {
                switch (c)
                {
                    case '*':
                        sb.Append('%');
                        break;
                    case '?':
                        sb.Append('_');
                        break;
                    case '%':
                    case '_':
                    // Backslash is escaped too, because it is the ESCAPE character
                    // GetObjItemsByParentPath declares; left bare, it would escape the character
                    // after it.
                    case '\\':
                        sb.Append('\\').Append(c);
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// A prefix match on the path text that includes the path itself. UpdatePathByPath uses the
        /// first row of this result to decide whether it is moving a file.
        /// </summary>
        public void GetObjItemsByPath(string path, int topX, Action<FuncResult<List<ObjItemBase>>> callback)
        {
            FuncResult<List<ObjItemBase>> result = new FuncResult<List<ObjItemBase>>();
            try
            {
                string commandText = "select " + QUERY_FIELD + " from " + DATABASE_NAME + " where ObjPath like " + DBHelper.ToSqlStrValue(path+"%") + " and currentUserID=" + this.custID + " " + (topX > 0 ? "limit " + topX : "");

                List<ObjItemBase> list = GetListByCommand(commandText);

                result.ObjValue = list;
                result.Result = true;
            }
            catch (Exception ex)
            {
                result.Result = false;
                result.Description = ex.ToString();
                result.ObjValue = null;
                LogUtil.LogError(ex);
            }
            if (callback != null)
                callback(result);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="ObjID"></param>
        /// <param name="callback"></param>
        public void SearchByObjId(long ObjID, Action<FuncResult<ObjItemBase>> callback)
        {
            FuncResult<ObjItemBase> result = new FuncResult<ObjItemBase>();
            try
            {
                // Uses bound parameters. The first matching row becomes ObjValue; when none
                // matches, ObjValue is not assigned and Result is still true.
                string commandText = "select " + QUERY_FIELD + " from " + DATABASE_NAME + " where ObjID = @ObjID and currentUserID=@currentUserID";

                IDictionary<string, object> data = new Dictionary<string, object>();
                data["@ObjID"] = ObjID;
                data["@currentUserID"] = custID;

                List<ObjItemBase> list = GetListByCommand(commandText, data);
                if (list != null && list.Count > 0)
                {
                    result.ObjValue = list[0];
                }
                result.Result = true;
            }
            catch (Exception ex)
            {
                result.Result = false;
                result.Description = ex.ToString();
                result.ObjValue = null;
                LogUtil.LogError(ex);
            }
            if (callback != null)
                callback(result);
        }

        /// <summary>
        /// Runs a statement that has no parameters.
        /// </summary>
        private List<ObjItemBase> GetListByCommand(string commandText)
        {
            return GetListByCommand(commandText, null);
        }

        /// <summary>
        /// Executes the query and maps each row by position into a new ObjItemBase, then writes a
        /// performance log entry if the whole call took over 200 ms. Only commands that select
        /// QUERY_FIELD in its order map correctly.
        /// </summary>
        private List<ObjItemBase> GetListByCommand(string commandText, IDictionary<string, object> data)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();

            List<ObjItemBase> list = new List<ObjItemBase>();
            IEnumerable<List<object>> rs = this.dbHelper.ExecuteReader(commandText, data);

            if (rs != null)
            {
                IEnumerator<List<object>> rsEnum = rs.GetEnumerator();
                List<object> items = null;
                // Looked up once per call instead of once per row. It is null when ObjItemBase
                // declares no Attributes property, and in that case the column is ignored.
                var attrProp = typeof(ObjItemBase).GetProperty("Attributes");
                while (rsEnum.MoveNext())
                {
                    items = rsEnum.Current;
                    ObjItemBase item = new ObjItemBase();

                    // Date columns are parsed with USDateStringToDate, the counterpart of the
                    // format InsertOneObjItem writes.
                    item.CreateTime = StringUtil.USDateStringToDate(items[0].ToString());
                    item.CreatorID = StringUtil.StrToLong(items[1], 0);
                    item.Md5Code = (items[2] ?? "").ToString();
                    item.ModifyTime = StringUtil.USDateStringToDate(items[3].ToString());
                    item.ObjID = StringUtil.StrToLong(items[4], 0);
                    item.ObjName = (items[5] ?? "").ToString();
                    item.ObjPath = (items[6] ?? "").ToString();
                    item.ObjSize = StringUtil.StrToLong(items[7], 0);
                    item.ObjType = StringUtil.StrToInt(items[8], 0);
                    // Permission is read as a double, matching the double that
                    // UpdatePermissionIdByShareID writes.
                    item.Permission= StringUtil.StrToDouble(items[9],0);
                
                    // Only the row whose path is exactly \ gets this floor. A stored 3 comes back
                    // as 7, while a stored 5 or 6 comes back unchanged.
                    if (item.Permission < 5 && item.ObjPath == @"\")
                    {
                        //NOTE: if it is the root folder, minimum permission is 7. otherwise the caller might think it is a readonly share.
                        item.Permission = 7;
                    }

                    item.ShareID = StringUtil.StrToLong(items[10], 0);
                    item.SubFilesCount = StringUtil.StrToInt(items[11], 0);
                    item.SubFolderCount = StringUtil.StrToInt(items[12], 0);
                    item.RefTime = StringUtil.USDateStringToDate(items[13].ToString());
                    item.ParentID = StringUtil.StrToLong(items[14], 0);
                    item.Uid = StringUtil.StrToLong(items[15], 0);
                    item.ObjCaption = (items[16] ?? "").ToString();
                    item.ObjDescr = (items[17] ?? "").ToString();
                    item.SyncStatus = (SyncStatus)StringUtil.StrToInt(items[18], 0);

                    // Attributes (index 19) is read when the type declares the property;
                    // FileMask (index 20) is read if present.
                    if (attrProp != null)
                    {
                        // If SetValue fails, the error is logged and the row is still added with
                        // whatever Attributes value it already had.
                        try { attrProp.SetValue(item, StringUtil.StrToInt(items[19], 0)); }
                        catch (Exception attrEx) { LogUtil.LogError(attrEx); }
                    }
                    // These count checks let the mapper handle a result with fewer columns. With
                    // QUERY_FIELD every row has 22 columns, so both branches run.
                    if (items.Count > 20)
                    {
                        item.FileMask = StringUtil.StrToLong(items[20], 0);
                    }


                    // rowid is the last column (index 21) in QUERY_FIELD.
                    if (items.Count > 21)
                    {
                        item.RowId = StringUtil.StrToLong(items[21], 0);
                    }

                    list.Add(item);
                }
            }

            sw.Stop();

            // This threshold only controls the performance log; the list is returned either way.
            if (sw.ElapsedMilliseconds > 200)
            {
                LogUtil.LogPerf($"return list cost {sw.Elapsed}. count:{list.Count}; sql={commandText} \r");
            }

            return list;
        }
        /// <summary>
        /// Exact match on path and name (both NOCASE) for this user, returning the first row. It
        /// returns null both when nothing matches and when the query throws; the exception is
        /// logged.
        /// </summary>
        public ObjItemBase SearchFolderByNamePath(string name, string path)
        {
            try
            {
                string commandText = "select " + QUERY_FIELD + " from " + DATABASE_NAME + " where ObjPath = @ObjPath and ObjName = @ObjName and currentUserID=@currentUserID";

                IDictionary<string, object> parms = new Dictionary<string, object>();
                parms["@ObjPath"] = path;
                parms["@ObjName"] = name;
                parms["@currentUserID"] = custID;

                List<ObjItemBase> list = GetListByCommand(commandText,parms);
                return (list != null && list.Count > 0) ? list[0] : null;
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex);
            }
            return null;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="path"></param>
        /// <param name="callback"></param>
        public void SearchByPath(string path, Action<FuncResult<ObjItemBase>> callback)
        {
            // Exact-path lookup under the lock, with the first row or null in ObjValue. An
            // exception gives Result false and status 99.
            lock (locker)
            {
                FuncResult<ObjItemBase> result = new FuncResult<ObjItemBase>();
                try
                {
                    var startTime = DateTime.Now;
                    string commandText = "select " + QUERY_FIELD + " from " + DATABASE_NAME + " where ObjPath = @ObjPath and currentUserID=@currentUserID";

                    IDictionary<string, object> data = new Dictionary<string, object>();
                    data["@ObjPath"] = path;
                    data["@currentUserID"] = custID;

                    List<ObjItemBase> list = GetListByCommand(commandText, data);
                    result.ObjValue = (list!=null && list.Count > 0) ? list[0] : null;
                    result.Result = true;

                    var elapsedTime = DateTime.Now - startTime;
                    // Lookups slower than 50 ms are logged with their path and duration.
                    if (elapsedTime.TotalMilliseconds > 50)
                    {
                        LogUtil.LogInfo("SearchByPath Path="+path+"; cost="+elapsedTime.TotalMilliseconds+"ms");
                    }
                }
                catch (Exception ex)
                {
                    result.Result = false;
                    result.status = 99;
                    result.Description = ex.ToString();
                    result.ObjValue = null;
                    LogUtil.LogError(ex);
                }
                if (callback != null)
                {
                    callback (result);
                }
            }
        }

        /// <summary>
        /// Lookup a row by its SQLite implicit rowid. Returns the full ObjItemBase (with RowId hydrated).
        /// </summary>
        public void SearchByRowId(long rowId, Action<FuncResult<ObjItemBase>> callback)
        {
            lock (locker)
            {
                FuncResult<ObjItemBase> result = new FuncResult<ObjItemBase>();
                try
                {
                    // rowid is SQLite's implicit row key. QUERY_FIELD returns it as the last
                    // column and the mapper stores it in RowId, so this finds a row fetched
                    // earlier even after its path was updated.
                    string commandText = "select " + QUERY_FIELD + " from " + DATABASE_NAME + " where rowid = @rowid and currentUserID=@currentUserID";

                    IDictionary<string, object> data = new Dictionary<string, object>();
                    data["@rowid"] = rowId;
                    data["@currentUserID"] = custID;

                    List<ObjItemBase> list = GetListByCommand(commandText, data);
                    result.ObjValue = (list != null && list.Count > 0) ? list[0] : null;
                    result.Result = true;
                }
                catch (Exception ex)
                {
                    result.Result = false;
                    result.status = 99;
                    result.Description = ex.ToString();
                    result.ObjValue = null;
                    LogUtil.LogError(ex);
                }
                if (callback != null)
                {
                    callback(result);
                }
            }
        }

        /// <summary>
        /// Search for folders and files that are in modifying status.
        /// </summary>
        public FuncResult<List<ObjItemBase>> SearchBySyncStatus()
        {
            lock (locker)
            {
                FuncResult<List<ObjItemBase>> result = new FuncResult<List<ObjItemBase>>();
                try
                {
                    // Has no currentUserID condition and no parameters, so rows of every user with
                    // SyncStatus above 0 are returned.
                    string commandText = "select " + QUERY_FIELD + " from " + DATABASE_NAME + " where SyncStatus > 0";

                    IDictionary<string, object> data = new Dictionary<string, object>();

                    List<ObjItemBase> list = GetListByCommand(commandText, data);
                    result.ObjValue = list;
                    result.Result = true;
                }
                catch (Exception ex)
                {
                    result.Result = false;
                    result.status = 99;
                    result.Description = ex.ToString();
                    result.ObjValue = null;
                    LogUtil.LogError(ex);
                }
                return result;
            }
        }

        public FuncResult<List<ObjItemBase>> SearchPendingFiles(string parentPath)
        {
            lock (locker)
            {
                FuncResult<List<ObjItemBase>> result = new FuncResult<List<ObjItemBase>>();
                try
                {
                    // Matches this user's rows with SyncStatus 100 whose path starts with
                    // parentPath.
                    string commandText = "select " + QUERY_FIELD 
                                         + " from " + DATABASE_NAME 
                                         + " where SyncStatus == 100"  
                                         + " and currentUserID=@currentUserID" +
                                         " and ObjPath like " + DBHelper.ToSqlStrValue(parentPath + "%");

                    IDictionary<string, object> data = new Dictionary<string, object>();
                    data["@currentUserID"] = custID;
                    data["@ObjPath"] = parentPath;
                    
                    List<ObjItemBase> list = GetListByCommand(commandText, data);
                    result.ObjValue = list;
                    result.Result = true;
                }
                catch (Exception ex)
                {
                    result.Result = false;
                    result.status = 99;
                    result.Description = ex.ToString();
                    result.ObjValue = null;
                    LogUtil.LogError(ex);
                }
                return result;
            }
        }

        /// <summary>
        /// Overwrites most columns of every row of this user with this ObjID from updateTarget, and
        /// sets RefreshTime to now. Result is true whenever the statement runs, even if no row
        /// matched. ObjID, CreatorID, Attributes and FileMask keep their stored values.
        /// </summary>
        public void UpdateObjItemById(long ObjId, ObjItemBase updateTarget, Action<FuncResult<ObjItemBase>> callback)
        {
            lock (locker)
            {
                FuncResult<ObjItemBase> result = new FuncResult<ObjItemBase>();
                try
                {
                    string commandText = "Update " + DATABASE_NAME +
                                         " set RefreshTime=" + DBHelper.ToSqlStrValue(StringUtil.DateToStringUSFormat(DateTime.Now)) +
                                         ",CreateTime = " + DBHelper.ToSqlStrValue(StringUtil.DateToStringUSFormat(updateTarget.CreateTime)) +
                                         ",ModifyTime = " + DBHelper.ToSqlStrValue(StringUtil.DateToStringUSFormat(updateTarget.ModifyTime)) +
                                         ",ObjCaption = " + DBHelper.ToSqlStrValue(updateTarget.ObjCaption) +
                                         ",ObjDescr = " + DBHelper.ToSqlStrValue(updateTarget.ObjDescr) +
                                         ",ObjName = " + DBHelper.ToSqlStrValue(updateTarget.ObjName) +
                                         ",ObjPath = " + DBHelper.ToSqlStrValue(updateTarget.ObjPath) +
                                         ",ObjSize = " + updateTarget.ObjSize +
                                         ",ObjType = " + updateTarget.ObjType +
                                         ",ParentID = " + updateTarget.ParentID +
                                         ",Permission = " + updateTarget.Permission +
                                         ",ShareID = " + updateTarget.ShareID +
                                         ",SubFilesCount = " + updateTarget.SubFilesCount +
                                         ",SubFoldersCount = " + updateTarget.SubFolderCount +
                                         ",ObjCaption = " + DBHelper.ToSqlStrValue(updateTarget.ObjCaption) +
                                         ",ObjDescr = " + DBHelper.ToSqlStrValue(updateTarget.ObjDescr) +
                                         ",SyncStatus = " + (int)updateTarget.SyncStatus +
                                         ",Md5Code = " + DBHelper.ToSqlStrValue(updateTarget.Md5Code) +
                                         " where ObjID=" + ObjId +
                                         " and currentUserID=" + this.custID;
                    this.dbHelper.ExecuteSQL(commandText);
                    result.Result = true;
                    result.ObjValue = updateTarget;
                }
                catch (Exception ex)
                {
                    result.Result = false;
                    result.Description = ex.ToString();
                    result.ObjValue = updateTarget;
                    LogUtil.LogError(ex);
                }
                if (callback != null)
                {
                    callback(result);
                }
            }
        }

        /// <summary>
        /// Rewrites the row at path from updateTarget, including ObjPath, so it can rename or move
        /// a single row; rows below it are not touched.
        /// </summary>
        public void UpdateObjItemByPath(string path, ObjItemBase updateTarget, bool updateCreateTime, Action<FuncResult<ObjItemBase>> callback, int syncStatus = -1)
        {
            lock (locker)
            {
                FuncResult<ObjItemBase> result = new FuncResult<ObjItemBase>();
                try
                {
                    // RefreshTime comes from updateTarget.RefTime, unlike UpdateObjItemById, which
                    // uses the current time.
                    string commandText = "Update " + DATABASE_NAME +
                                         " set RefreshTime=" + DBHelper.ToSqlStrValue(StringUtil.DateToStringUSFormat(updateTarget.RefTime)) + ",";

                    // CreateTime changes only when updateCreateTime is true; otherwise the stored
                    // value is kept.
                    if (updateCreateTime)
                    {
                        commandText += " CreateTime = " + DBHelper.ToSqlStrValue(StringUtil.DateToStringUSFormat(updateTarget.CreateTime)) + ",";
                    }
                    
                    commandText +=
                                         " ModifyTime = " + DBHelper.ToSqlStrValue(StringUtil.DateToStringUSFormat(updateTarget.ModifyTime)) +
                                         ",ObjCaption = " + DBHelper.ToSqlStrValue(updateTarget.ObjCaption) +
                                         ",ObjDescr = " + DBHelper.ToSqlStrValue(updateTarget.ObjDescr) +
                                         ",ObjName = " + DBHelper.ToSqlStrValue(updateTarget.ObjName) +
                                         ",ObjID = " + updateTarget.ObjID +
                                         ",ObjSize = " + updateTarget.ObjSize +
                                         ",ObjType = " + updateTarget.ObjType +
                                         ",ParentID = " + updateTarget.ParentID +
                                         ",Permission = " + updateTarget.Permission +
                                         ",ShareID = " + updateTarget.ShareID +
                                         ",SubFilesCount = " + updateTarget.SubFilesCount +
                                         ",SubFoldersCount = " + updateTarget.SubFolderCount +
                                         ",ObjCaption = " + DBHelper.ToSqlStrValue(updateTarget.ObjCaption) +
                                         ",ObjDescr = " + DBHelper.ToSqlStrValue(updateTarget.ObjDescr) +
                                         ",SyncStatus = " + (int)updateTarget.SyncStatus +
                                         ",ObjPath = " + DBHelper.ToSqlStrValue(updateTarget.ObjPath) +
                                         ",CreatorID = " + updateTarget.CreatorID + 
                                         ",Md5Code = " + DBHelper.ToSqlStrValue(updateTarget.Md5Code) + 
                                         " where ObjPath=" + DBHelper.ToSqlStrValue(path) +
                                         " and currentUserID=" + this.custID;
                    // A non-negative syncStatus adds a condition on the current SyncStatus, so the
                    // update applies only if the row is still in that state. The default of -1
                    // leaves the condition out.
                    if (syncStatus >= 0)
                    {
                        commandText += " and SyncStatus=" + syncStatus;
                    }

                    int rows = this.dbHelper.ExecuteSQL(commandText);

                    // Result says whether a row matched. With the status condition, that also
                    // tells whether the row was still in the expected state.
                    result.Result = rows > 0;
                    result.ObjValue = updateTarget;
                }
                catch (Exception ex)
                {
                    result.Result = false;
                    result.Description = ex.ToString();
                    result.ObjValue = updateTarget;
                    LogUtil.LogError(ex);
                }
                if (callback != null)
                {
                    callback (result);
                }
            }
        }

        /// <summary>
        /// 更新 ObjId 对应的对象的刷新时间为当前时间.
        /// </summary>
        public void UpdateRefTime(ObjItemBase obj)
        {
            lock (locker)
            {
                if (obj == null)
                {
                    return;
                }

                string commandText = "";
                // With ObjID 0 the row is chosen by path as well as ObjID. With any other ObjID,
                // every row of this user carrying that ObjID gets the new time, whatever its path.
                if (obj.ObjID == 0)
                {
                    commandText = "Update " + DATABASE_NAME +
                                  " set RefreshTime=" + DBHelper.ToSqlStrValue(StringUtil.DateToStringUSFormat(DateTime.Now)) +
                                  " where ObjPath=" + DBHelper.ToSqlStrValue(obj.ObjPath) +
                                  " and ObjID=" + obj.ObjID +
                                  " and currentUserID=" + this.custID;
                }
                else
                {
                    commandText = "Update " + DATABASE_NAME +
                                  " set RefreshTime=" + DBHelper.ToSqlStrValue(StringUtil.DateToStringUSFormat(DateTime.Now)) +
                                  " where ObjID=" + obj.ObjID +
                                  " and currentUserID=" + this.custID;

                }
                this.dbHelper.ExecuteSQL(commandText);               
            }
        }

        /// <summary>
        /// Update the referesh time with a explicit time value (instead of current time).
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="explicitTime"></param>
        public void UpdateRefTimeEx(ObjItemBase obj, DateTime explicitTime)
        {
            lock (locker)
            {
                if (obj == null)
                {
                    return;
                }

                string commandText = "";
                // Uses the same row selection as UpdateRefTime, but stores explicitTime instead of
                // the current time.
                if (obj.ObjID == 0)
                {
                    commandText = "Update " + DATABASE_NAME +
                                  " set RefreshTime=" + DBHelper.ToSqlStrValue(StringUtil.DateToStringUSFormat(explicitTime)) +
                                  " where ObjPath=" + DBHelper.ToSqlStrValue(obj.ObjPath) +
                                  " and ObjID=" + obj.ObjID +
                                  " and currentUserID=" + this.custID;
                }
                else
                {
                    commandText = "Update " + DATABASE_NAME +
                                  " set RefreshTime=" + DBHelper.ToSqlStrValue(StringUtil.DateToStringUSFormat(explicitTime)) +
                                  " where ObjID=" + obj.ObjID +
                                  " and currentUserID=" + this.custID;

                }
                this.dbHelper.ExecuteSQL(commandText);
            }
        }

        /// <summary>
        /// Sets RefreshTime on the row at strPath to two hours before now; blank or whitespace
        /// paths do nothing. No lock is taken.
        /// </summary>
        public void UpdateRefTimeToNeedRefresh(string strPath)
        {
            if (string.IsNullOrWhiteSpace(strPath))
            {
                return;
            }

            string commandText;         
            commandText = "Update " + DATABASE_NAME +
                          " set RefreshTime=" + DBHelper.ToSqlStrValue(StringUtil.DateToStringUSFormat(DateTime.Now.AddHours(-2))) +
                          " where ObjPath = " + DBHelper.ToSqlStrValue(strPath) +
                          " and currentUserID=" + this.custID;             
            this.dbHelper.ExecuteSQL(commandText);
        }

        /// <summary>
        /// Sets Permission on every row of this user with that ShareID. perm is concatenated into
        /// the SQL as a number, and no lock is taken.
        /// </summary>
        public void UpdatePermissionIdByShareID(long shareID, double perm)
        {
            string commandText;
            commandText = "Update " + DATABASE_NAME +
                          " set Permission=" + perm +
                          " where ShareID = " + shareID +
                          " and currentUserID=" + this.custID;
            this.dbHelper.ExecuteSQL(commandText);

        }
        

 
        /// <summary>
        /// Renames obj's subtree so its path ends in obj.ObjName: the destination is the parent of
        /// obj.ObjPath plus that name. For example, if the parent of \A\old is \A and ObjName is
        /// new, \A\old and \A\old\x become \A\new and \A\new\x. Each row's ParentID is recomputed
        /// from its new parent path. No lock is taken.
        /// </summary>
        public void UpdateParentPath(ObjItemBase obj)
        {
            string OriginPrexPath = obj.ObjPath;
            string destPrexPath = FileSystemUtil.GetParnetFolderPath(obj.ObjPath);
            // Root paths already end in a separator, so only the name is appended there; elsewhere
            // a \ goes in between.
            if (destPrexPath.Equals(@"\") || destPrexPath.Equals(@"\\"))
            {
                destPrexPath += obj.ObjName;
            }
            else
            {
                destPrexPath += @"\" + obj.ObjName;
            }

            string sql = string.Format("Select {0} from {1} where ObjPath like {2} and currentUserID = {3}", QUERY_FIELD, DATABASE_NAME, DBHelper.ToSqlStrValue(OriginPrexPath + "%"), custID);

            // The LIKE prefix also returns siblings such as \A\older. This filter keeps only the
            // path itself and paths that continue with a separator, compared without case.
            List<ObjItemBase> items = GetListByCommand(sql).FindAll(i => i.ObjPath.Equals(OriginPrexPath, StringComparison.OrdinalIgnoreCase) || i.ObjPath.StartsWith(OriginPrexPath + @"\", StringComparison.OrdinalIgnoreCase));
            foreach (ObjItemBase item in items)
            {
                // Rows whose path already equals the destination are left as they are.
                if (!item.ObjPath.Equals(destPrexPath))
                {
                    // Swaps the old prefix for the new one by length. For example, \A\old\x with
                    // the 6-character prefix \A\old keeps \x and becomes \A\new\x.
                    item.ObjPath = destPrexPath + item.ObjPath.Substring(OriginPrexPath.Length);
                    // Uses the same ParentID rule as every move in this class: the stable hash of
                    // the lowercased parent path.
                    item.ParentID = FileSystemUtil.GetParnetFolderPath(item.ObjPath).ToLower().GetStableHashCode();
                }

            }

            // Every filtered item goes to the private writer, including the ones left unchanged.
            UpdateParentPath(items);

        }

        /// <summary>
        /// Writes path and ParentID back keyed by ObjID and user, so every row of this user sharing
        /// an item's ObjID receives that item's values.
        /// </summary>
        private void UpdateParentPath(List<ObjItemBase> items)
        {
            foreach (ObjItemBase item in items)
            {
                string cmdText = string.Format("update {0} set ObjPath = {1} , ParentID = {2} where ObjID = {3} and currentUserID = {4}", DATABASE_NAME, DBHelper.ToSqlStrValue(item.ObjPath), item.ParentID, item.ObjID, this.custID);
                this.dbHelper.ExecuteSQL(cmdText);
            }

        }

        /// <summary>
        /// Moves a file row or a folder subtree from oriParenPath to destParentPath under the lock,
        /// then recomputes ParentID for everything now at or below the destination. The callback
        /// runs with the lock held.
        /// </summary>
        public void UpdatePathByPath(string oriParenPath, string destParentPath, Action<FuncResult<bool>> callback)
        {
            lock (locker)
            {
                ObjItemBase origiItemInDB = null;
                // GetObjItemsByPath calls its callback synchronously, so origiItemInDB is set
                // before the next line runs. The first row of that prefix match decides whether
                // this is a file.
                GetObjItemsByPath(oriParenPath, -1, (FuncResult<List<ObjItemBase>> obj) =>
                {
                    if (obj.Result && obj.ObjValue != null && obj.ObjValue.Count > 0)
                    {
                        origiItemInDB = obj.ObjValue[0];
                    }
                });

                bool isFile = false;
                // Adds a trailing separator unless one is already there, so the folder pattern \A\
                // cannot match a sibling such as \AB.
                string appendPath = oriParenPath.EndsWith(@"\", StringComparison.OrdinalIgnoreCase) ? "" : @"\";
                if (origiItemInDB != null && origiItemInDB.ObjType == 1)
                {
                    isFile = true;
                }

                FuncResult<bool> result = new FuncResult<bool>();
                try
                {
                    string commandText = "";
                    if (!isFile)
                    {
                        commandText += "Update " + DATABASE_NAME +
                                       $" set ObjPath=replace(ObjPath,{DBHelper.ToSqlStrValue(oriParenPath + appendPath)},{DBHelper.ToSqlStrValue(destParentPath + appendPath)})" +
                                       " where ObjPath like" + DBHelper.ToSqlStrValue(oriParenPath + appendPath + "%") +
                                       " and currentUserID=" + this.custID;
                    }
                    else
                    {
                        // A file row changes only its ObjPath; ObjName keeps its stored value.
                        commandText += "Update " + DATABASE_NAME +
                                       " set ObjPath=" + DBHelper.ToSqlStrValue(destParentPath) +
                                       " where ObjPath=" + DBHelper.ToSqlStrValue(oriParenPath) +
                                       " and currentUserID=" + this.custID;
                    }
                    this.dbHelper.ExecuteSQL(commandText);
                    // The folder's own path has no trailing separator, so the pattern above skips
                    // it and this second statement moves it.
                    if (!isFile)
                    {
                        // The folder's own row moves with its children.
                        this.dbHelper.ExecuteSQLWithParameters("Update " + DATABASE_NAME + " set ObjPath=@destPath where ObjPath=@oriPath and currentUserID=@currentUserID",
                            new Dictionary<string, object> { { "@destPath", destParentPath }, { "@oriPath", oriParenPath }, { "@currentUserID", this.custID } });
                    }
                    // Each moved row takes the ParentID of the folder it is now in.
                    foreach (ObjItemBase item in GetListByCommand("select " + QUERY_FIELD + " from " + DATABASE_NAME + " where (ObjPath=@destPath or ObjPath like @destChildren) and currentUserID=@currentUserID",
                        new Dictionary<string, object> { { "@destPath", destParentPath }, { "@destChildren", destParentPath + appendPath + "%" }, { "@currentUserID", this.custID } }))
                    {
                        // Each row is keyed by its new path. For example, \B\x.txt gets the stable
                        // hash of \b.
                        this.dbHelper.ExecuteSQLWithParameters("Update " + DATABASE_NAME + " set ParentID=@ParentID where ObjPath=@ObjPath and currentUserID=@currentUserID",
                            new Dictionary<string, object> { { "@ParentID", FileSystemUtil.GetParnetFolderPath(item.ObjPath).ToLower().GetStableHashCode() }, { "@ObjPath", item.ObjPath }, { "@currentUserID", this.custID } });
                    }
                    result.Result = true;
                }
                catch (Exception ex)
                {
                    result.Result = false;
                    result.Description = ex.ToString();
                    LogUtil.LogError(ex);
                }
                if (callback != null)
                {
                    callback(result);
                }
            }
        }

        /// <summary>
        /// Appends strictSuffix to both ObjPath and ObjName of every file row (ObjType 1) below
        /// path for this user; with suffix ~u, \A\f.txt becomes \A\f.txt~u. Folders and the row at
        /// path itself are unchanged. ParentID stays valid because no parent path changes.
        /// </summary>
        public TALRORO.WindowsPhoneDataEntities.MOD.FuncResult<bool> UpdatePathToUndonePath(string path,string strictSuffix)
        {
            lock (locker)
            {
                string appendPath = path.EndsWith(@"\", StringComparison.OrdinalIgnoreCase) ? "" : @"\";

                FuncResult<bool> result = new FuncResult<bool>();
                try
                {
                    string commandText = "Update " + DATABASE_NAME + " set ObjPath=ObjPath || " + DBHelper.ToSqlStrValue(strictSuffix) +
                       ", ObjName=ObjName || " + DBHelper.ToSqlStrValue(strictSuffix) +
                       "where ObjPath like" + DBHelper.ToSqlStrValue(path + appendPath + "%") + " and currentUserID=" + this.custID + 
                       " and ObjType = 1";
                    this.dbHelper.ExecuteSQL(commandText);
                    result.Result = true;
                }
                catch (Exception ex)
                {
                    result.Result = false;
                    result.Description = ex.ToString();
                    LogUtil.LogError(ex);
                }
                return result;
            }
        }

        /// <summary>
        /// Undoes UpdatePathToUndonePath by replacing each occurrence of strictSuffix with an empty
        /// string in the path and name of file rows below path, so \A\f.txt~u becomes \A\f.txt
        /// again. replace() removes the suffix wherever it appears, not only at the end.
        /// </summary>
        public TALRORO.WindowsPhoneDataEntities.MOD.FuncResult<bool> UpdateUndonePathToNormal(string path, string strictSuffix)
        {
            lock (locker)
            {
                string appendPath = path.EndsWith(@"\", StringComparison.OrdinalIgnoreCase) ? "" : @"\";
                FuncResult<bool> result = new FuncResult<bool>();
                try
                {
                    string commandText = "Update " + DATABASE_NAME +
                                         $" set ObjPath=replace(ObjPath,{DBHelper.ToSqlStrValue(strictSuffix)},{"''"})" + 
                                         $",ObjName=replace(ObjName,{DBHelper.ToSqlStrValue(strictSuffix)},{"''"})" +
                                         "where ObjPath like" + DBHelper.ToSqlStrValue(path + appendPath + "%") + " and currentUserID=" + this.custID + 
                                         " and ObjType = 1";
                    this.dbHelper.ExecuteSQL(commandText);
                    result.Result = true;
                }
                catch (Exception ex)
                {
                    result.Result = false;
                    result.Description = ex.ToString();
                    LogUtil.LogError(ex);
                }
                return result;
            }
        }

        /// <summary>
        /// Update the attributes of an item by its path.
        /// </summary>
        /// <param name="path">The path of the item to update.</param>
        /// <param name="updateTarget">The item containing updated attributes.</param>
        /// <param name="callback">Callback invoked upon completion.</param>
        public void UpdateAttributesByPath(string path, ObjItemBase updateTarget, Action<FuncResult<ObjItemBase>> callback)
        {
            lock (locker)
            {
                FuncResult<ObjItemBase> result = new FuncResult<ObjItemBase>();
                try
                {
                    // Uses the same fallback as InsertOneObjItem: a zero, null or undeclared value
                    // becomes 32 for ObjType 1 and 16 otherwise. The cast needs an int.
                    int attributes = 0;
                    var prop = updateTarget.GetType().GetProperty("Attributes");
                    if (prop != null)
                    {
                        object val = prop.GetValue(updateTarget);
                        attributes = val != null ? (int)val : 0;
                        if (attributes == 0)
                        {
                            // Fallback based on ObjType: file=32, folder=16
                            attributes = updateTarget.ObjType == 1 ? 32 : 16;
                        }
                    }
                    else
                    {
                        // Fallback if Attributes is not defined in target type
                        attributes = updateTarget.ObjType == 1 ? 32 : 16;
                    }

                    string commandText = "Update " + DATABASE_NAME +
                                         " set Attributes = " + attributes +
                                         " where ObjPath=" + DBHelper.ToSqlStrValue(path) +
                                         " and currentUserID=" + this.custID;

                    int rows = this.dbHelper.ExecuteSQL(commandText);

                    // Zero rows means this user has no row at that path. Result is then false with
                    // a fixed description, and ObjValue is not set.
                    if (rows > 0)
                    {
                        result.Result = true;
                        result.ObjValue = updateTarget;
                    }
                    else
                    {
                        result.Result = false;
                        result.Description = "Update failed";
                    }
                }
                catch (Exception ex)
                {
                    result.Result = false;
                    result.Description = ex.ToString();
                    LogUtil.LogError(ex);
                }

                if (callback != null)
                {
                    callback(result);
                }
            }
        }

        /// <summary>
        /// Updates the FileMask for an item by its path.
        /// </summary>
        public void UpdateFileMaskByPath(string path, long fileMask, Action<FuncResult<long>> callback)
        {
            lock (locker)
            {
                FuncResult<long> result = new FuncResult<long>();
                try
                {
                    // fileMask is written as a number into the NUMERIC column. As above, Result is
                    // false when no row exists at path.
                    string commandText = "Update " + DATABASE_NAME +
                                         " set FileMask = " + fileMask +
                                         " where ObjPath=" + DBHelper.ToSqlStrValue(path) +
                                         " and currentUserID=" + this.custID;

                    int rows = this.dbHelper.ExecuteSQL(commandText);

                    if (rows > 0)
                    {
                        result.Result = true;
                        result.ObjValue = fileMask;
                    }
                    else
                    {
                        result.Result = false;
                        result.Description = "Update failed";
                    }
                }
                catch (Exception ex)
                {
                    result.Result = false;
                    result.Description = ex.ToString();
                    LogUtil.LogError(ex);
                }

                if (callback != null)
                {
                    callback(result);
                }
            }
        }

        /// <summary>
        /// Resets all file masks for the current user.
        /// </summary>
        public void ResetAllFileMasks(Action<FuncResult<long>> callback)
        {
            lock (locker)
            {
                FuncResult<long> result = new FuncResult<long>();
                try
                {
                    // Clears FileMask on all of this user's rows. Result is true even when the
                    // user has no rows.
                    string commandText = "Update " + DATABASE_NAME +
                                         " set FileMask = 0 where currentUserID=" + this.custID;

                    this.dbHelper.ExecuteSQL(commandText);
                    result.Result = true;
                }
                catch (Exception ex)
                {
                    result.Result = false;
                    result.Description = ex.ToString();
                    LogUtil.LogError(ex);
                }

                if (callback != null)
                {
                    callback(result);
                }
            }
        }
    }
}
