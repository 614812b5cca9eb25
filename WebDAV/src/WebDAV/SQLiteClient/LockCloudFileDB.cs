/*
 * Keeps a per-user table of file lock rows in a SQLite file and tells the shell extensions whether
 * a local file is unlocked, locked by the logged-on user or locked by someone else. Every read and
 * write goes through one connection per instance, opened lazily by OpenDB under a static lock
 * shared by all instances; when UtilitySQLiteCommands reports the database as corrupted, the
 * connection is closed and the next call reopens it. CreateTable builds the table, upgrades older
 * layouts through MigrateTableSchema and BackfillParentPath, and adds the indexes; no other method
 * creates the table. GetLockInfo refreshes the user name and customer ID from the settings file,
 * maps the local path to a server path and compares the row's LockBy with that user. A separate
 * per-instance dictionary, under its own lock, throttles how often a folder's lock list may be
 * refreshed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.IO;
using TALRORO.Common.Util;
using SQLite;
using TALRORO.Common.WebDAV;
using System.Diagnostics;

namespace WebDAV.SQLiteClient
{
    public class LockCloudFileDB
    {
        /// <summary>
        /// Describes the relation between a lock row and the current user, not the LockType column;
        /// that column holds 1 for the rows GetCloudLockWithPath reads and 2 for the rows the
        /// DeleteLocal* methods remove. GetLockInfo returns defaultType, lockOwner or lockByOther,
        /// and every alias below equals one of those three values.
        /// </summary>
        public enum ENUM_LOCK_TYPE
        {
            defaultType = 0,
            lockOwner,
            lockByOther,
            // The names the shell extensions use for the same three states.
            enum_Nothing = defaultType,
            enum_OwnerLocked = lockOwner,
            enum_OtherLocked = lockByOther,
            CAN_LOCK = defaultType,
            CAN_UNLOCK = lockOwner,
            LOCKED = lockByOther,
            By_OWNER_LOCK = lockOwner,
            lockedByOther = lockByOther
        }
        /// <summary>
        /// Static, so it serialises database access across every LockCloudFileDB instance, not just
        /// within one. C# lock is re-entrant, which lets methods that already hold it call OpenDB
        /// or ExecuteSQL, which take it again, without deadlocking on the same thread.
        /// </summary>
        static object safeMultipleThreadLock = new object();
        private SQLiteConnection sqliteConnection;
        /// <summary>
        /// The primary key is (currentUserID, ServerPath, LockType, OpenId), so one server path can
        /// hold several rows for one user: one per lock type and open ID.
        /// </summary>
        private string tableName = "DHQDMTLockUnlockCloudFiles";
        private string DBName = "TALROROShellExtension.sqlite";
        /// <summary>
        /// Full path of the database file, resolved once in the constructor and reused by OpenDB.
        /// </summary>
        private string strDBPath = "";

        /// <summary>
        /// Customer ID used to filter rows in GetLockInfo; starts at 0 and is replaced only when
        /// the settings file has a non-empty CustomerID value.
        /// </summary>
        public long custID
        {
            get;
            set;
        }
        /// <summary>
        /// True only after a settings read found at least one of the two keys; while false,
        /// InitUserNameAndCusID rereads the file whatever its write time.
        /// </summary>
        private bool bReadSettingFile;
        /// <summary>
        /// Taken from SSIDManager.WindowSSID once in the constructor and used as the prefix of the
        /// settings file name.
        /// </summary>
        private string winSSID;

        /// <summary>
        /// Name compared with a row's LockBy in GetLockInfo; empty until the settings file supplies
        /// LoginUserName.
        /// </summary>
        public string CurrentUseName
        {
            get; set;
        }

        /// <summary>
        /// Maps a folder path to the time until which AllowToRefreshLockList refuses to refresh it;
        /// entries are replaced by AddRefreshPath and dropped only by RemoveAllRefreshPath.
        /// </summary>
        private Dictionary<string, DateTime> lockListRefreshPathDict = new Dictionary<string, DateTime>();
        /// <summary>
        /// Seconds added to the current time in AddRefreshPath to give the refresh block time of a
        /// path.
        /// </summary>
        private int allowRefreshTimeSpan = 10;
        /// <summary>
        /// Static like safeMultipleThreadLock but separate from it, so refresh throttling never
        /// waits on database work.
        /// </summary>
        static object safeRefreshLockListLock = new object();
        /// <summary>
        /// Gates the extra diagnostic logging throughout the class; both the field and the
        /// constructor set it to false.
        /// </summary>
        private bool bDebug = false;

        /// <summary>
        /// Last write time of the settings file at its last successful read; InitUserNameAndCusID
        /// compares it with the file's current write time to skip rereads.
        /// </summary>
        public DateTime SettingFileModifyTime
        {
            get;
            set;
        }

        /// <summary>
        /// Only sets up fields; no connection is opened here, and bReadSettingFile is false, so the
        /// first InitUserNameAndCusID reads the file even though SettingFileModifyTime already
        /// holds the current time.
        /// </summary>
        public LockCloudFileDB()
        {
            strDBPath = this.GetDbFilePath(DBName);
            custID = 0;
            SettingFileModifyTime = DateTime.Now;
            bReadSettingFile = false;
            winSSID = SSIDManager.WindowSSID;
            CurrentUseName = "";
            bDebug = false;
        }

        

        private string GetDbFilePath(string filename)
        {
            return UtilitySQLiteCommands.GetShellDBFilePath(filename);
        }

        /// <summary>
        /// Reads LoginUserName and CustomerID from the settings file named winSSID +
        /// "Settings.bin.ini" under the WebDAV cache root. A value is overwritten only when its key
        /// is non-empty, so a key removed from the file leaves the previous value in place. Any
        /// exception is logged and the fields keep whatever had been set before it.
        /// </summary>
        public void InitUserNameAndCusID()
        {
            try
            {
                String strTempFileName = winSSID + "Settings.bin.ini";

                string tempBinFileName = WebDAVCacheDir.GetCacheRootPath();
                tempBinFileName = System.IO.Path.Combine(tempBinFileName, strTempFileName);

                if(bDebug)
                {
                    LogShellWrHelper.shellLogWriter.SaveLog("Checking setting file:" + tempBinFileName, true);
                }
                // With no settings file the method returns and CurrentUseName and custID keep
                // their old values, 0 and "" on an instance that never read one.
                if (!System.IO.File.Exists(tempBinFileName))
                {
                    LogShellWrHelper.shellLogWriter.SaveLog(tempBinFileName + " is not exists", false);
                    return;
                }

                DateTime writeTime = System.IO.File.GetLastWriteTime(tempBinFileName);

                // Skips the reread when the last read succeeded and the file's write time is
                // unchanged once milliseconds are ignored, so a rewrite within the same second as
                // the stored time is not noticed.
                if (bReadSettingFile && UtilitySQLiteCommands.CompareTimesIgnoreMilliseconds(writeTime, SettingFileModifyTime) == 0)
                {
                    LogShellWrHelper.shellLogWriter.SaveLog($"Same time:{writeTime}, {SettingFileModifyTime}", true);
                    return;
                }
                 
                bool bRead = false;
                AppConfig cfg = new AppConfig();

                cfg.SetAppConfigFile(tempBinFileName, false);
                cfg.ReadConfig();

                // GetValue's result is checked for empty, so a missing or blank key does not clear
                // a name read earlier.
                string strTemp = cfg.GetValue("LoginUserName");
                if (!string.IsNullOrEmpty(strTemp))
                {
                    CurrentUseName = strTemp;
                    if (bDebug)
                    {
                        LogShellWrHelper.shellLogWriter.SaveLog("User name:" + strTemp, true);
                    }
                    bRead = true;
                }

                string strCustID = cfg.GetValue("CustomerID");
                if (!string.IsNullOrEmpty(strCustID))
                {
                    // Text that StrToLong cannot parse yields 0, the same value the constructor
                    // starts with.
                    custID = StringUtil.StrToLong(strCustID, 0);
                    if (bDebug)
                    {
                        LogShellWrHelper.shellLogWriter.SaveLog("customerID:" + strCustID, true);
                    }
                    bRead = true;
                }

                // One key is enough for success; only then is the write time stored, so a file
                // with neither key is read again on every call.
                if (bRead)
                {
                    bReadSettingFile = true;
                    SettingFileModifyTime = writeTime;

                    if (bDebug)
                    {
                        LogUtil.LogInfo($"LockCloudFileDB get username:{CurrentUseName}, cusID:{custID}");
                    }
                }
                else
                {
                    bReadSettingFile = false;
                    if (bDebug)
                    {
                        LogShellWrHelper.shellLogWriter.SaveLog("Failed to read from Settings.bin.ini", true);
                    }
                }
            }
            catch (Exception ex)
            {
                String tempStr =  ex.Message + " " + ex.StackTrace;
                LogShellWrHelper.shellLogWriter.SaveLog(tempStr, false);
                LogUtil.LogError(ex);
            }
        }

        


        /// <summary>
        /// Double-checked: the unlocked null test keeps the common path free of locking, and the
        /// test inside the lock stops two threads from both creating a connection. If the
        /// constructor throws, the error is logged and sqliteConnection stays null, so the next
        /// call tries again.
        /// </summary>
        public void OpenDB()
        {
            if (sqliteConnection == null)
            {
                lock (safeMultipleThreadLock)
                {
                    if (sqliteConnection == null)
                    {
                        try
                        {
                            SQLiteConnection conn = null;
                            conn = new SQLiteConnection(strDBPath, false);
                            if (conn != null)
                            {
                                sqliteConnection = conn;

                                UtilitySQLiteCommands shell = new UtilitySQLiteCommands();
                                // The thread-safety result of the SQLite library is only logged;
                                // the class relies on safeMultipleThreadLock for serialisation
                                // either way.
                                bool bSafeThread = shell.IsSqlite3Threadsafe(sqliteConnection);

                                if(bSafeThread)
                                {
                                    LogUtil.LogInfo("Sqlite3 is thread safe");
                                }
                                else
                                {
                                    LogUtil.LogError("Sqlite3 is not thread safe");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            LogUtil.LogError(ex);
                        }
                    }
                }
                
            }
        }

        /// <summary>
        /// Setting the field back to null is what lets every other method reopen the file through
        /// OpenDB on its next call. It takes no lock itself; inside this class it is called from
        /// code that already holds safeMultipleThreadLock.
        /// </summary>
        public void CloseDB()
        {
            if (sqliteConnection != null)
            {
                sqliteConnection.Close();
                sqliteConnection.Dispose();
                sqliteConnection = null;
            }
        }

        /// <summary>
        /// Order matters: the create statement is a no-op when an older table exists, so
        /// MigrateTableSchema must follow it to bring that table to the current columns, and the
        /// indexes come last because ParentPath_INDEX needs the ParentPath column. Any exception
        /// stops the remaining steps and is logged.
        /// </summary>
        public void CreateTable()
        {
            try
            {
                String sql = "create table if not exists " + tableName + " (ServerPath nvarchar(1024) null COLLATE NOCASE, LockOwner nvarchar(512) null COLLATE NOCASE, LockBy nvarchar(512) null COLLATE NOCASE, LockTime nvarchar(20), ExpirationTime  nvarchar(20),ParentID NUMERIC, currentUserID numeric, LockType numeric, OpenId nvarchar(512) null COLLATE NOCASE default '', ParentPath nvarchar(1024) null COLLATE NOCASE default '',primary key (currentUserID, ServerPath, LockType, OpenId));";

                ExecuteSQL(sql);
                this.MigrateTableSchema();

                // Per-connection settings run through ExecuteSQL on the current connection;
                // synchronous OFF lets SQLite skip waiting for disk flushes, trading crash
                // durability for write speed.
                ExecuteSQL("PRAGMA synchronous = OFF;");
                ExecuteSQL("PRAGMA page_size = 4096;");
                ExecuteSQL("PRAGMA cache_size = 10000;");
                ExecuteSQL("PRAGMA temp_store = MEMORY;");

                // The two indexes match the query shapes used below: lookups by user plus
                // ServerPath, and by user plus ParentPath.
                sql = "CREATE INDEX If NOT EXISTS PathAndCurrentUserID_INDEX ON " + tableName + "(currentUserID, ServerPath);";
                ExecuteSQL(sql);

                sql = "CREATE INDEX If NOT EXISTS ParentPathAndCurrentUserID_INDEX ON " + tableName + "(currentUserID, ParentPath);";
                ExecuteSQL(sql);
            }
            catch (Exception ex)
            {
                String err = ex.Message + " " + ex.StackTrace;
                LogUtil.LogError(err);
            }
        }

        // Database upgrade step: an older table may lack the ParentPath, LockType
        // and OpenId columns. ParentPath is added in place; a missing LockType or
        // OpenId column makes the table be rebuilt.
        private void MigrateTableSchema()
        {
            try
            {
                bool hasSchema = false;
                bool hasLockType = false;
                bool hasOpenId = false;
                bool hasParentPath = false;

                string pragmaSql = "pragma table_info(\"" + tableName + "\")";
                lock (safeMultipleThreadLock)
                {
                    if (sqliteConnection == null)
                    {
                        OpenDB();
                    }

                    UtilitySQLiteCommands commands = new UtilitySQLiteCommands();
                    IEnumerable<List<object>> colsReader = commands.ExecuteReader(pragmaSql, sqliteConnection);
                    if (colsReader != null)
                    {
                        foreach (List<object> row in colsReader)
                        {
                            hasSchema = true;
                            // PRAGMA table_info returns cid, name, type, notnull, dflt_value, pk
                            if (row.Count > 1)
                            {
                                string colName = row[1].ToString();
                                if (string.Compare(colName, "LockType", true) == 0)
                                {
                                    hasLockType = true;
                                }
                                else if (string.Compare(colName, "OpenId", true) == 0)
                                {
                                    hasOpenId = true;
                                }
                                else if (string.Compare(colName, "ParentPath", true) == 0)
                                {
                                    hasParentPath = true;
                                }
                            }
                        }
                    }
                }

                // No rows means the table does not exist, so there is nothing to upgrade.
                if (!hasSchema)
                {
                    return;
                }

                // ParentPath is added before any rebuild because the copy below selects ParentPath
                // from the old table; without this step the INSERT ... SELECT would fail on a
                // table that lacks it.
                if (!hasParentPath)
                {
                    ExecuteSQL("ALTER TABLE " + tableName + " ADD COLUMN ParentPath nvarchar(1024) null COLLATE NOCASE default '';");
                    LogUtil.LogInfo("LockCloudFileDB: added ParentPath column");
                }

                // Non-short-circuit & gives the same result as && here since both operands are
                // plain bools.
                if (hasLockType & hasOpenId)
                {
                    // Both exist already. Nothing to migrate.
                    BackfillParentPath();
                    return;
                }

                // LockType and OpenId are part of the primary key, and SQLite's ALTER TABLE ADD
                // COLUMN cannot change a primary key, so the table is rebuilt under a temporary
                // name instead.
                string tempName = tableName + "_migrate";

                string createMigrateSql = "create table if not exists " + tempName + " (ServerPath nvarchar(1024) null COLLATE NOCASE, LockOwner nvarchar(512) null COLLATE NOCASE, LockBy nvarchar(512) null COLLATE NOCASE, LockTime nvarchar(20), ExpirationTime  nvarchar(20),ParentID NUMERIC, currentUserID numeric, LockType numeric, OpenId nvarchar(512) null COLLATE NOCASE default '', ParentPath nvarchar(1024) null COLLATE NOCASE default '',primary key (currentUserID, ServerPath, LockType, OpenId));";
                ExecuteSQL(createMigrateSql);

                // Rows from a table without these columns get LockType 1 and an empty OpenId; for
                // example an old row for one path becomes a LockType 1 row with OpenId ''.
                String lockTypeExpr = hasLockType ? "LockType" : "1";
                String openIdExpr = hasOpenId ? "OpenId" : "''";
                string copySql =
                    $"INSERT INTO {tempName} (ServerPath, LockOwner, LockBy, LockTime, ExpirationTime, ParentID, currentUserID, LockType, OpenId, ParentPath) " +
                    $"SELECT ServerPath, LockOwner, LockBy, LockTime, ExpirationTime, ParentID, currentUserID, {lockTypeExpr}, {openIdExpr}, ParentPath FROM {tableName};";
                ExecuteSQL(copySql);

                // The old table is dropped before the rename because the new table must take its
                // name; the steps run as separate statements, so a failure between them is only
                // logged by the catch below.
                ExecuteSQL("DROP TABLE " + tableName + ";");
                ExecuteSQL($"ALTER TABLE {tempName} RENAME TO {tableName};");

                LogUtil.LogInfo($"LockCloudFileDB: migrated table schema (LockType:{hasLockType}, OpenId:{hasOpenId})");

                BackfillParentPath();
            }
            catch (Exception ex)
            {
                String err = ex.Message + " " + ex.StackTrace;
                LogUtil.LogError(err);
            }
        }

        // Backfill ParentPath for rows that have none, deriving the parent from
        // each row's ServerPath: strip everything after the final backslash.
        private void BackfillParentPath()
        {
            try
            {
                // Selects rowid explicitly so each row can be updated by its internal ID, since
                // ServerPath alone is not unique across lock types and open IDs.
                string selectSql = "SELECT rowid, ServerPath FROM " + tableName + " WHERE ParentPath IS NULL OR ParentPath = '';";

                List<KeyValuePair<long, string>> rows = new List<KeyValuePair<long, string>>();
                // All matching rows are collected into a list inside the lock before any UPDATE
                // runs, so the updates are not issued while the reader's rows are still being
                // enumerated.
                lock (safeMultipleThreadLock)
                {
                    if (sqliteConnection == null)
                    {
                        OpenDB();
                    }

                    UtilitySQLiteCommands commands = new UtilitySQLiteCommands();
                    IEnumerable<List<object>> existing = commands.ExecuteReader(selectSql, sqliteConnection);
                    if (existing != null)
                    {
                        foreach (List<object> r in existing)
                        {
                            if (r.Count > 1 && r[0] != null && r[1] != null)
                            {
                                // Rows with a null rowid or ServerPath are skipped; StrToLong
                                // falls back to 0 for a rowid it cannot parse.
                                rows.Add(new KeyValuePair<long, string>(StringUtil.StrToLong(r[0], 0), r[1].ToString()));
                            }
                        }
                    }
                }

                int updated = 0;
                foreach (KeyValuePair<long, string> row in rows)
                {
                    // Only an empty ServerPath gives an empty parent, so such rows keep their
                    // empty ParentPath and are selected again by the next backfill.
                    string derivedParent = NormalizeParentPath(row.Value);
                    if (string.IsNullOrEmpty(derivedParent))
                    {
                        continue;
                    }

                    // The derived path is turned into a SQL string value by
                    // ConvertSqlStatementToStrValue before it is put into the statement text.
                    string escaped = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(derivedParent);
                    string updateSql = $"UPDATE {tableName} SET ParentPath={escaped} WHERE rowid={row.Key};";
                    ExecuteSQL(updateSql);
                    updated++;
                }

                if (updated > 0)
                {
                    LogUtil.LogInfo($"LockCloudFileDB: back-filled ParentPath for {updated} rows");
                }
            }
            catch (Exception ex)
            {
                String err = ex.Message + " " + ex.StackTrace;
                LogUtil.LogError(err);
            }
        }

        /// <summary>
        /// Turns a server path into its parent folder in the lowercase backslash form stored in
        /// ParentPath. For example "/Docs/Sub/a.txt" becomes "\Docs\Sub\a.txt", whose last
        /// backslash is at index 9, giving "\docs\sub". A path with no separator, such as "a.txt",
        /// is returned whole in lowercase.
        /// </summary>
        private static string NormalizeParentPath(string serverPath)
        {
            if (string.IsNullOrEmpty(serverPath))
            {
                return string.Empty;
            }

            string tempPath = serverPath.Replace("/", "\\");
            string work = tempPath;
            int lastIndex = work.LastIndexOf("\\");
            // A path such as "\\server" has its last backslash at index 1 inside the leading pair,
            // so its parent is the double-backslash root rather than a single "\".
            if (lastIndex == 1 && work.StartsWith("\\\\"))
            {
                work = "\\\\";
            }
            else if (lastIndex >= 0)
            {
                work = work.Substring(0, lastIndex);
            }

            // A path directly under the root, such as "\a.txt", leaves an empty substring, which
            // becomes "\".
            if (work == "")
            {
                work = "\\";
            }

            // Lowercasing keeps stored parent paths uniform; queries on ParentPath still match any
            // case because the column uses NOCASE collation.
            return work.ToLower();
        }

        public void UpdateDB()
        {
            String sql = "pragma table_info(\"" + tableName + "\")";
            UtilitySQLiteCommands commands = new UtilitySQLiteCommands();
            commands.IsColumnExisting(sql, sqliteConnection, "test");
        }

        /// <summary>
        /// Returns true when no file exists at localPath, which makes GetLockInfo report
        /// defaultType without touching the database; File.Exists is also false for a directory, so
        /// folders take the same early return.
        /// </summary>
        public bool SkipCheckLockType(string localPath)
        {
            if (!System.IO.File.Exists(localPath))
            {
                LogShellWrHelper.shellLogWriter.SaveLog("SkipCheckLockType--" + localPath + " is not exists", false);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Touches only rows whose ServerPath equals oldPath, across every lock type; for those
        /// rows replace() swaps the whole value for dest, and ParentPath is set to newParentPath.
        /// Null arguments are treated as empty strings.
        /// </summary>
        public void ReplacePath(string oldPath, string dest, string newParentPath, long custID)
        {
            try
            {
                string strTempOldPath = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(oldPath != null ? oldPath : "");
                string strTempDest = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(dest != null ? dest : "");
                string strTempNewParent = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(newParentPath != null ? newParentPath : string.Empty);

                string sql = $"Update {tableName} set ServerPath = replace(ServerPath, {strTempOldPath}, {strTempDest}), ParentPath = {strTempNewParent} where ( ServerPath={strTempOldPath}) and currentUserID={custID}";
                if (bDebug)
                {
                    LogUtil.LogInfo("LockCloudFile sql ReplacePath:" + sql);
                }

                ExecuteSQL(sql);
            }
            catch (Exception ex)
            {
                String err = ex.Message + " " + ex.StackTrace;
                LogUtil.LogError(err);
            }
        }

        /// <summary>
        /// Returns the user's rows whose numeric ParentID matches: an empty list when nothing
        /// matches and null when an exception was caught, so callers must handle both.
        /// </summary>
        public List<LockFileInfo> GetLockList(long parentID, long custID)
        {
            try
            {
                // Both IDs are longs, so interpolating them into the SQL cannot bring in quotes.
                string sql = $"SELECT * FROM {tableName} WHERE currentUserID={custID} AND ParentID={parentID};";
                LogUtil.LogInfo("Sql:" + sql + ", path:" + this.strDBPath);
                lock (safeMultipleThreadLock)
                {
                    if (sqliteConnection == null)
                    {
                        LogUtil.LogError("GetLockList:sqliteConnection is null");
                        OpenDB();
                    }

                    List<LockFileInfo> lockFileList = new List<LockFileInfo>();
                    UtilitySQLiteCommands comand = new UtilitySQLiteCommands();
                    IEnumerable<List<object>> listData = comand.ExecuteReader(sql, sqliteConnection);
                    if (listData != null)
                    {
                        IEnumerator<List<object>> enumer = listData.GetEnumerator();
                        List<object> rowdata = null;
                        while (enumer.MoveNext())
                        {
                            LockFileInfo lockInfo = new LockFileInfo();
                            rowdata = enumer.Current;
                            // Reads are positional on SELECT *, so they depend on the column order
                            // of the create statement, which the migration rebuild keeps;
                            // ParentPath added by ALTER TABLE lands last, at index 9.
                            lockInfo.ServerPath = rowdata[0].ToString();
                            lockInfo.LockOwner = rowdata[1].ToString();
                            lockInfo.LockBy = rowdata[2].ToString();
                            // Times are stored as US-format date strings by Insert and parsed back
                            // here with the matching StringUtil helper.
                            lockInfo.LockTime = StringUtil.USDateStringToDate(rowdata[3].ToString());
                            lockInfo.ExpirationTime = StringUtil.USDateStringToDate(rowdata[4].ToString());
                            lockInfo.ParentID = StringUtil.StrToLong(rowdata[5], 0);
                            lockInfo.CusID = StringUtil.StrToLong(rowdata[6], 0);
                            // A row from a table without the later columns falls back to LockType
                            // 1, an empty OpenId and an empty ParentPath, the same defaults the
                            // migration uses.
                            lockInfo.LockType = (rowdata.Count > 7) ? StringUtil.StrToInt(rowdata[7], 1) : 1;
                            lockInfo.OpenId = (rowdata.Count > 8 && rowdata[8] != null) ? rowdata[8].ToString() : string.Empty;

                            lockInfo.ParentPath = (rowdata.Count > 9 && rowdata[9] != null) ? rowdata[9].ToString() : string.Empty;

                            lockFileList.Add(lockInfo);
                        }
                    }
                    else
                    {
                        LogUtil.LogError("GetLockList:no data in DB");
                    }

                    // After a corrupted-database report the connection is closed; the rows read so
                    // far are still returned, and the next call reopens through OpenDB.
                    if (comand.IsDBCorrupted)
                    {
                        LogUtil.LogError("GetLockList:DB is Corrupted");
                        CloseDB();
                    }

                    return lockFileList;
                }
            }
            catch (Exception ex)
            {
                String err = ex.Message + " " + ex.StackTrace;
                LogShellWrHelper.shellLogWriter.SaveLog(err, false);
                LogUtil.LogError(err);
            }
            return null;
        }

        // List every lock row whose ParentPath matches the supplied folder path.
        public List<LockFileInfo> GetLockListByParentPath(string parentPath, long custID)
        {
            try
            {
                string escapedParent = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(parentPath != null ? parentPath : string.Empty);
                // The folder path is compared as given, so callers need the lowercase backslash
                // form NormalizeParentPath writes, although NOCASE also makes the match ignore
                // case.
                string sql = $"SELECT * FROM {tableName} WHERE currentUserID={custID} AND ParentPath={escapedParent};";
                LogUtil.LogInfo("Sql:" + sql + ", path:" + this.strDBPath);
                lock (safeMultipleThreadLock)
                {
                    if (sqliteConnection == null)
                    {
                        LogUtil.LogError("GetLockListByParentPath:sqliteConnection is null");
                        OpenDB();
                    }

                    List<LockFileInfo> lockFileList = new List<LockFileInfo>();
                    UtilitySQLiteCommands comand = new UtilitySQLiteCommands();
                    IEnumerable<List<object>> listData = comand.ExecuteReader(sql, sqliteConnection);
                    if (listData != null)
                    {
                        foreach (List<object> rowdata in listData)
                        {
                            LockFileInfo lockInfo = new LockFileInfo();
                            lockInfo.ServerPath = rowdata[0].ToString();
                            lockInfo.LockOwner = rowdata[1].ToString();
                            lockInfo.LockBy = rowdata[2].ToString();
                            lockInfo.LockTime = StringUtil.USDateStringToDate(rowdata[3].ToString());
                            lockInfo.ExpirationTime = StringUtil.USDateStringToDate(rowdata[4].ToString());
                            lockInfo.ParentID = StringUtil.StrToLong(rowdata[5], 0);
                            lockInfo.CusID = StringUtil.StrToLong(rowdata[6], 0);
                            lockInfo.LockType = (rowdata.Count > 7) ? StringUtil.StrToInt(rowdata[7], 1) : 1;
                            lockInfo.OpenId = (rowdata.Count > 8 && rowdata[8] != null) ? rowdata[8].ToString() : string.Empty;
                            lockInfo.ParentPath = (rowdata.Count > 9 && rowdata[9] != null) ? rowdata[9].ToString() : string.Empty;
                            lockFileList.Add(lockInfo);
                        }
                    }
                    else
                    {
                        LogUtil.LogError("GetLockListByParentPath:no data in DB");
                    }

                    if (comand.IsDBCorrupted)
                    {
                        LogUtil.LogError("GetLockListByParentPath:DB is Corrupted");
                        CloseDB();
                    }

                    return lockFileList;
                }
            }
            catch (Exception ex)
            {
                String err = ex.Message + " " + ex.StackTrace;
                LogShellWrHelper.shellLogWriter.SaveLog(err, false);
                LogUtil.LogError(err);
            }
            return null;
        }

        /// <summary>
        /// Returns every row of one customer regardless of folder or lock type; empty when there
        /// are none, null after an exception.
        /// </summary>
        public List<LockFileInfo> GetAllLockList(long custID)
        {
            try
            {
                string sql = $"SELECT * FROM {tableName} WHERE currentUserID={custID};";
                LogUtil.LogInfo("Sql:" + sql + ", path:" + this.strDBPath);
                lock (safeMultipleThreadLock)
                {
                    if (sqliteConnection == null)
                    {
                        LogUtil.LogError("GetAllLockList:sqliteConnection is null");
                        OpenDB();
                    }

                    List<LockFileInfo> lockFileList = new List<LockFileInfo>();
                    UtilitySQLiteCommands comand = new UtilitySQLiteCommands();
                    IEnumerable<List<object>> listData = comand.ExecuteReader(sql, sqliteConnection);
                    if (listData != null)
                    {
                        IEnumerator<List<object>> enumer = listData.GetEnumerator();
                        List<object> rowdata = null;
                        while (enumer.MoveNext())
                        {
                            LockFileInfo lockInfo = new LockFileInfo();
                            rowdata = enumer.Current;
                            lockInfo.ServerPath = rowdata[0].ToString();
                            lockInfo.LockOwner = rowdata[1].ToString();
                            lockInfo.LockBy = rowdata[2].ToString();
                            lockInfo.LockTime = StringUtil.USDateStringToDate(rowdata[3].ToString());
                            lockInfo.ExpirationTime = StringUtil.USDateStringToDate(rowdata[4].ToString());
                            lockInfo.ParentID = StringUtil.StrToLong(rowdata[5], 0);
                            lockInfo.CusID = StringUtil.StrToLong(rowdata[6], 0);
                            lockInfo.LockType = (rowdata.Count > 7) ? StringUtil.StrToInt(rowdata[7], 1) : 1;
                            lockInfo.OpenId = (rowdata.Count > 8 && rowdata[8] != null) ? rowdata[8].ToString() : string.Empty;

                            lockInfo.ParentPath = (rowdata.Count > 9 && rowdata[9] != null) ? rowdata[9].ToString() : string.Empty;

                            lockFileList.Add(lockInfo);
                        }
                    }
                    else
                    {
                        LogUtil.LogError("GetAllLockList:no data in DB");
                    }

                    if (comand.IsDBCorrupted)
                    {
                        LogUtil.LogError("GetAllLockList:DB is Corrupted");
                        CloseDB();
                    }

                    return lockFileList;
                }
            }
            catch (Exception ex)
            {
                String err = ex.Message + " " + ex.StackTrace;
                LogShellWrHelper.shellLogWriter.SaveLog(err, false);

                LogUtil.LogError(err);
            }
            return null;
        }

        /// <summary>
        /// Returns the first row for the path or null when there is none; as several rows can share
        /// a ServerPath, and the query has no ORDER BY, which one comes first is up to SQLite.
        /// </summary>
        public LockFileInfo GetLockListWithPath(string serverPath, long custID)
        {
            try
            {
                string strTemp = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(serverPath);
                string sql = $"SELECT * FROM {tableName} WHERE  currentUserID={custID} AND ServerPath={strTemp};";
                lock (safeMultipleThreadLock)
                {
                    if (sqliteConnection == null)
                    {
                        LogUtil.LogError("GetLockList:sqliteConnection is null");
                        OpenDB();
                    }
                    UtilitySQLiteCommands comand = new UtilitySQLiteCommands();
                    IEnumerable<List<object>> listData = comand.ExecuteReader(sql, sqliteConnection);
                    LockFileInfo lockInfo = null;
                    if (listData != null)
                    {
                        IEnumerator<List<object>> enumer = listData.GetEnumerator();
                        List<object> rowdata = null;
                        
                        // The loop body runs at most once thanks to the break, so only the first
                        // row is mapped.
                        while (enumer.MoveNext())
                        {
                            lockInfo = new LockFileInfo();
                            rowdata = enumer.Current;
                            lockInfo.ServerPath = rowdata[0].ToString();
                            lockInfo.LockOwner = rowdata[1].ToString();
                            lockInfo.LockBy = rowdata[2].ToString();
                            lockInfo.LockTime = StringUtil.USDateStringToDate(rowdata[3].ToString());
                            lockInfo.ExpirationTime = StringUtil.USDateStringToDate(rowdata[4].ToString());
                            lockInfo.ParentID = StringUtil.StrToLong(rowdata[5], 0);
                            lockInfo.CusID = StringUtil.StrToLong(rowdata[6], 0);
                            lockInfo.LockType = (rowdata.Count > 7) ? StringUtil.StrToInt(rowdata[7], 1) : 1;
                            lockInfo.OpenId = (rowdata.Count > 8 && rowdata[8] != null) ? rowdata[8].ToString() : string.Empty;

                            lockInfo.ParentPath = (rowdata.Count > 9 && rowdata[9] != null) ? rowdata[9].ToString() : string.Empty;

                            break;
                        }
                    }
                    else
                    {
                        LogUtil.LogError("GetLockList:no data in DB");
                    }

                    if (comand.IsDBCorrupted)
                    {
                        LogUtil.LogError("GetLockList:DB is Corrupted");
                        CloseDB();
                    }

                    return lockInfo;
                }
            }
            catch (Exception ex)
            {
                String err = ex.Message + " " + ex.StackTrace;
                LogShellWrHelper.shellLogWriter.SaveLog(err, false);

                LogUtil.LogError(err);
            }
            return null;
        }

        /// <summary>
        /// Same lookup as GetLockListWithPath but limited to rows with LockType 1.
        /// </summary>
        public LockFileInfo GetCloudLockWithPath(string serverPath, long custID)
        {
            try
            {
                string strTemp = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(serverPath);
                string sql = $"SELECT * FROM {tableName} WHERE  currentUserID={custID} AND ServerPath={strTemp} AND LockType=1;";
                lock (safeMultipleThreadLock)
                {
                    if (sqliteConnection == null)
                    {
                        LogUtil.LogError("GetCloudLockWithPath:sqliteConnection is null");
                        OpenDB();
                    }
                    UtilitySQLiteCommands comand = new UtilitySQLiteCommands();
                    IEnumerable<List<object>> listData = comand.ExecuteReader(sql, sqliteConnection);
                    LockFileInfo lockInfo = null;
                    if (listData != null)
                    {
                        IEnumerator<List<object>> enumer = listData.GetEnumerator();
                        List<object> rowdata = null;

                        while (enumer.MoveNext())
                        {
                            lockInfo = new LockFileInfo();
                            rowdata = enumer.Current;
                            lockInfo.ServerPath = rowdata[0].ToString();
                            lockInfo.LockOwner = rowdata[1].ToString();
                            lockInfo.LockBy = rowdata[2].ToString();
                            lockInfo.LockTime = StringUtil.USDateStringToDate(rowdata[3].ToString());
                            lockInfo.ExpirationTime = StringUtil.USDateStringToDate(rowdata[4].ToString());
                            lockInfo.ParentID = StringUtil.StrToLong(rowdata[5], 0);
                            lockInfo.CusID = StringUtil.StrToLong(rowdata[6], 0);
                            lockInfo.LockType = (rowdata.Count > 7) ? StringUtil.StrToInt(rowdata[7], 1) : 1;
                            lockInfo.OpenId = (rowdata.Count > 8 && rowdata[8] != null) ? rowdata[8].ToString() : string.Empty;

                            lockInfo.ParentPath = (rowdata.Count > 9 && rowdata[9] != null) ? rowdata[9].ToString() : string.Empty;

                            break;
                        }
                    }
                    else
                    {
                        LogUtil.LogError("GetCloudLockWithPath:no data in DB");
                    }

                    if (comand.IsDBCorrupted)
                    {
                        LogUtil.LogError("GetCloudLockWithPath:DB is Corrupted");
                        CloseDB();
                    }

                    return lockInfo;
                }
            }
            catch (Exception ex)
            {
                String err = ex.Message + " " + ex.StackTrace;
                LogShellWrHelper.shellLogWriter.SaveLog(err, false);

                LogUtil.LogError(err);
            }
            return null;
        }

        /// <summary>
        /// Shortcut that discards everything in GetLockInfo's result but the lock relation.
        /// </summary>
        public LockCloudFileDB.ENUM_LOCK_TYPE GetLockType(string localPath)
        {
            System.Tuple<LockCloudFileDB.ENUM_LOCK_TYPE, string, string, string, bool, bool> info = this.GetLockInfo(localPath);
            return info.Item1;
        }

        //bReadFromDB: read from DB successfully
        //bSharePath: the server path is a share path
        public System.Tuple <LockCloudFileDB.ENUM_LOCK_TYPE, string, string, string, bool, bool> GetLockInfo(string localPath)
        {
            if (bDebug)
            {
                LogShellWrHelper.shellLogWriter.SaveLog("GetLockType:" + localPath, true);
            }

            // This early return and the two below report readFromDB false with empty names, so
            // callers cannot tell them apart from a failed query.
            if (SkipCheckLockType(localPath))
            {
                return Tuple.Create(ENUM_LOCK_TYPE.defaultType, "", "", "", false, false);
            }

            // Refreshes the user name and custID first because both the server path and the owner
            // comparison below depend on them.
            InitUserNameAndCusID();

            // An empty result means the local path could not be mapped, for example when it is
            // outside the cloud drive, and no lookup is done.
            string serverPath = UtilitySQLiteCommands.ConvertLocalPathtToServerPath(localPath, custID, bDebug);
            if (string.IsNullOrEmpty(serverPath))
            {
                if (bDebug)
                {
                    LogShellWrHelper.shellLogWriter.SaveLog("Failed to get local path:" + localPath, false);
                }
                return Tuple.Create(ENUM_LOCK_TYPE.defaultType, "", "", "", false, false);
            }

            try
            {
                // A short 8.3 local path yields a short server path that would not match stored
                // rows, so it is resolved to the long server path first; if resolving fails the
                // lookup is given up. An exception here is only logged and the unresolved path is
                // used.
                if (DBShareFileReaderHelper.InstanceShareDosFileName.IsDos83Path(localPath))
                {
                    LogShellWrHelper.shellLogWriter.SaveLogEx("[LockCloudFileDB] - Dos83 path:" + localPath + ", " + serverPath, true, true);
                    string strTemp = DBShareFileReaderHelper.InstanceShareDosFileName.ResolveRowIdShortServerPath(serverPath, custID);
                    
                    if (string.IsNullOrEmpty(strTemp))
                    {
                        LogShellWrHelper.shellLogWriter.SaveLogEx("[LockCloudFileDB] - Failed to get long path:" + localPath, true, false);
                        return Tuple.Create(ENUM_LOCK_TYPE.defaultType, "", "", "", false, false);
                    }
                    else
                    {
                        LogShellWrHelper.shellLogWriter.SaveLogEx("[LockCloudFileDB] - Get long path:" + strTemp, true, true);
                        serverPath = strTemp;
                    }
                }
            }
            catch (Exception ex)
            {
                LogShellWrHelper.shellLogWriter.SaveLogEx(ex.Message, true, false);
            }

            // Defaults give the unlocked answer when no row is found, with readFromDB still true,
            // meaning the database was read and holds no lock for the path.
            ENUM_LOCK_TYPE lockType = ENUM_LOCK_TYPE.defaultType;
            string lockOwner = "";
            string lockWho = "";

            // false when the DB query failed, so callers can tell an unknown lock
            // status from an unlocked file.
            bool readFromDB = true;
            // Computed on the plain path before the next step turns serverPath into a quoted SQL
            // value, which would no longer be a path.
            bool bSharePath = UtilitySQLiteCommands.IsSharePath(serverPath);

            try
            {
                serverPath = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(serverPath);
                string sql = $"SELECT * FROM {tableName} WHERE  currentUserID={custID} AND ServerPath={serverPath};";
                if(bDebug)
                {
                    LogShellWrHelper.shellLogWriter.SaveLog("Sql:" + sql + ", path:" + this.strDBPath, true);
                }
                
                lock (safeMultipleThreadLock)
                {
                    if (sqliteConnection == null)
                    {
                        LogShellWrHelper.shellLogWriter.SaveLog("sqliteConnection is null", false);
                        OpenDB();
                    }
                    UtilitySQLiteCommands comand = new UtilitySQLiteCommands();
                    IEnumerable<List<object>> listData = comand.ExecuteReader(sql, sqliteConnection);
                    if (listData != null)
                    {
                        IEnumerator<List<object>> enumer = listData.GetEnumerator();
                        List<object> rowdata = null;
                        LockFileInfo lockInfo = new LockFileInfo();
                        bool bFind = false;
                        while (enumer.MoveNext())
                        {
                            rowdata = enumer.Current;
                            lockInfo.ServerPath = rowdata[0].ToString();
                            lockInfo.LockOwner = rowdata[1].ToString();
                            lockInfo.LockBy = rowdata[2].ToString();
                            lockInfo.LockTime = StringUtil.USDateStringToDate(rowdata[3].ToString());
                            lockInfo.ExpirationTime = StringUtil.USDateStringToDate(rowdata[4].ToString());
                            lockInfo.ParentID = StringUtil.StrToLong(rowdata[5], 0);
                            lockInfo.CusID = StringUtil.StrToLong(rowdata[6], 0);
                            lockInfo.LockType = (rowdata.Count > 7) ? StringUtil.StrToInt(rowdata[7], 1) : 1;
                            lockInfo.OpenId = (rowdata.Count > 8 && rowdata[8] != null) ? rowdata[8].ToString() : string.Empty;

                            lockInfo.ParentPath = (rowdata.Count > 9 && rowdata[9] != null) ? rowdata[9].ToString() : string.Empty;

                            bFind = true;
                            break;
                        }
                        // Only the first matching row is used; with several rows for one path, any
                        // lock type may decide the result.
                        if(bFind)
                        {
                            lockWho = lockInfo.LockBy;
                            lockOwner = lockInfo.LockOwner;

                            // An expired lock is only logged here; the lock relation below is
                            // still decided from the row as if it were current.
                            if(DateTime.Compare(DateTime.Now, lockInfo.ExpirationTime)>0)
                            {
                                if(bDebug)
                                {
                                    LogShellWrHelper.shellLogWriter.SaveLog($"timeout:{lockInfo.ExpirationTime}, {DateTime.Now}", true);
                                }
                            }

                            if (bFind)
                            {
                                // Uses the logged-on name when known and otherwise the row's own
                                // LockOwner. For example with CurrentUseName "userA" and LockBy
                                // "USERA" the case-insensitive compare matches and gives
                                // lockOwner; with CurrentUseName empty, LockOwner "userB" and
                                // LockBy "userC" it gives lockByOther.
                                String tempUserName = lockInfo.LockOwner;

                                if (!String.IsNullOrEmpty(this.CurrentUseName))
                                {
                                    tempUserName = this.CurrentUseName;
                                }

                                LogShellWrHelper.shellLogWriter.SaveLogEx("Compare lock user name:" + tempUserName + ", " + lockInfo.LockBy, true, true);

                                if (bDebug)
                                {
                                    LogShellWrHelper.shellLogWriter.SaveLog("Compare lock user name:" + tempUserName + ", " + lockInfo.LockBy, true);
                                }

                                if (string.Compare(lockInfo.LockBy, tempUserName, true) == 0)
                                {
                                    if (bDebug)
                                    {
                                        LogShellWrHelper.shellLogWriter.SaveLog("lockOwner", true);
                                    }
                                    lockType = ENUM_LOCK_TYPE.lockOwner;
                                }
                                else
                                {
                                    if (bDebug)
                                    {
                                        LogShellWrHelper.shellLogWriter.SaveLog("lockByOther", true);
                                    }
                                    lockType = ENUM_LOCK_TYPE.lockByOther;
                                }
                            }
                        }
                    }
                    else
                    {
                        if (bDebug)
                        {
                            LogShellWrHelper.shellLogWriter.SaveLog("no data in DB", true);
                        }
                    }

                    // A corrupted database turns readFromDB to false, so the defaultType answer is
                    // flagged as unknown rather than unlocked.
                    if (comand.IsDBCorrupted)
                    {
                        if (bDebug)
                        {
                            LogShellWrHelper.shellLogWriter.SaveLog("DB is Corrupted", false);
                        }
                        readFromDB = false;
                        CloseDB();
                    }
                }
            }
            catch (Exception ex)
            {
                String err = ex.Message + " " + ex.StackTrace;
                LogShellWrHelper.shellLogWriter.SaveLog(err, false);
                LogUtil.LogError(err);
                readFromDB = false;
            }

            // Items are, in order: lock relation, the row's LockOwner, the row's LockBy, the
            // current user name, whether the database read succeeded, and whether the server path
            // is a share path.
            return Tuple.Create(lockType, lockOwner, lockWho, this.CurrentUseName, readFromDB, bSharePath);
        }

        // Insert one record, each existed have to be removed before insert
        public void Insert(LockFileInfo info)
        {
            // A row with the same user, ServerPath, LockType and OpenId violates the primary key,
            // so the INSERT fails; the exception, if one reaches here, is only logged. A null info
            // does nothing.
            if (info != null)
            {
                try
                {
                    info.ConvertSqlStatementToStr();
                    String strLockTime  = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(StringUtil.DateToStringUSFormat(info.LockTime));
                    String strExpirTime = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(StringUtil.DateToStringUSFormat(info.ExpirationTime));

                    String strSQL = "INSERT INTO " + tableName +
                                    "(ServerPath, LockOwner, LockBy, LockTime,  ExpirationTime, ParentID, currentUserID, LockType, OpenId, ParentPath) VALUES({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}, {8}, {9})";
                    // The string fields go into VALUES without quotes, so they must already be SQL
                    // literals after ConvertSqlStatementToStr; only the two dates are converted
                    // here, and the numeric fields are written as numbers.
                    strSQL = string.Format(strSQL, info.ServerPath, info.LockOwner, info.LockBy, strLockTime, strExpirTime, info.ParentID, info.CusID, info.LockType, info.OpenId, info.ParentPath);
                    ExecuteSQL(strSQL);
                }
                catch (Exception ex)
                {
                    String err = ex.Message + " " + ex.StackTrace;
                    LogUtil.LogError(err);
                }
            }
        }

        // remove all  records of parentID
        public void RemoveAllWithParenID(long parentID, long custID)
        {
            try
            {
                // Removes rows of every lock type under that numeric parent for the one customer.
                String sql = "Delete from " + tableName + " where ParentID=" + parentID.ToString() + " and  currentUserID=" + custID.ToString();
                ExecuteSQL(sql);
            }
            catch (Exception ex)
            {
                String err = ex.Message + " " + ex.StackTrace;
                LogUtil.LogError(err);
            }
        }

        // remove all records whose ParentPath matches the parent folder path
        public void RemoveAllWithParentPath(string parentPath, long custID)
        {
            try
            {
                // A null parent path becomes an empty string, which matches rows whose ParentPath
                // is empty.
                String strTemp = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(parentPath != null ? parentPath : string.Empty);
                String sql = "Delete from " + tableName + " where ParentPath=" + strTemp + " and  currentUserID=" + custID.ToString();
                ExecuteSQL(sql);
            }
            catch (Exception ex)
            {
                String err = ex.Message + " " + ex.StackTrace;
                LogUtil.LogError(err);
            }
        }


        public void RemoveAll()
        {
            try
            {
                // Deletes every row of every customer and lock type.
                String sql = "Delete from " + tableName;
                ExecuteSQL(sql);
            }
            catch (Exception ex)
            {
                String err = ex.Message + " " + ex.StackTrace;
                LogUtil.LogError(err);
            }
        }

        // remove all records with serverPath
        public void DeletePath(string serverPath, long custID)
        {
            try
            {
                string strTemp = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(serverPath != null ? serverPath : "");
                // Removes rows of every lock type and open ID for the path; a null path deletes
                // rows with an empty ServerPath.
                String sql = "Delete from " + tableName + " where ServerPath=" + strTemp + " and  currentUserID=" + custID.ToString();
                ExecuteSQL(sql);
            }
            catch (Exception ex)
            {
                String err = ex.Message + " " + ex.StackTrace;
                LogUtil.LogError(err);
            }
        }

        /// <summary>
        /// Same update as ReplacePath but limited to LockType 2 rows, so LockType 1 rows at oldPath
        /// keep their path.
        /// </summary>
        public void ReplaceLocalLockPath(string oldPath, string dest, string newParentPath, long custID)
        {
            try
            {
                string strTempOldPath = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(oldPath != null ? oldPath : "");
                string strTempDest = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(dest != null ? dest : "");
                string strTempNewParent = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(newParentPath != null ? newParentPath : string.Empty);

                string sql = $"Update {tableName} set ServerPath = replace(ServerPath, {strTempOldPath}, {strTempDest}), ParentPath = {strTempNewParent} where ( ServerPath={strTempOldPath}) and currentUserID={custID} and LockType=2";
                if (bDebug)
                {
                    LogUtil.LogInfo("LockCloudFile sql ReplaceLocalLockPath:" + sql);
                }

                ExecuteSQL(sql);
            }
            catch (Exception ex)
            {
                String err = ex.Message + " " + ex.StackTrace;
                LogUtil.LogError(err);
            }
        }

        // remove all cloud lock records with serverPath
        public void DeleteCloudLockPath(string serverPath, long custID)
        {
            try
            {
                string strTemp = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(serverPath != null ? serverPath : "");
                // Deletes only the LockType 1 rows, leaving LockType 2 rows for the same path.
                String sql = "Delete from " + tableName + " where ServerPath=" + strTemp + " and currentUserID=" + custID.ToString() + " and LockType=1";
                ExecuteSQL(sql);
            }
            catch (Exception ex)
            {
                String err = ex.Message + " " + ex.StackTrace;
                LogUtil.LogError(err);
            }
        }

        // Drop every LockType=2 row for a given ServerPath of this user.
        public void DeleteLocalLocks(string serverPath, long custID)
        {
            try
            {
                string strTemp = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(serverPath != null ? serverPath : "");
                String sql = "Delete from " + tableName + " where ServerPath=" + strTemp + " and currentUserID=" + custID.ToString() + " and LockType=2";
                ExecuteSQL(sql);
            }
            catch (Exception ex)
            {
                String err = ex.Message + " " + ex.StackTrace;
                LogUtil.LogError(err);
            }
        }

        // Drop every LockType=2 row whose ParentPath matches the supplied folder path.
        public void DeleteLocalLocksByParentPath(string parentPath, long custID)
        {
            try
            {
                string strTemp = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(parentPath != null ? parentPath : "");
                String sql = "Delete from " + tableName + " where ParentPath=" + strTemp + " and currentUserID=" + custID.ToString() + " and LockType=2";
                ExecuteSQL(sql);
            }
            catch (Exception ex)
            {
                String err = ex.Message + " " + ex.StackTrace;
                LogUtil.LogError(err);
            }
        }

        // delete lock db record by serverPath, custID, openId
        public void DeleteLocalLockPath(string serverPath, long custID, string openId)
        {
            try
            {
                string strTemp = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(serverPath != null ? serverPath : "");
                string strTemp2 = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(openId != null ? openId : string.Empty);

                // Narrowed by OpenId as well, so other LockType 2 rows for the same path stay; a
                // null openId matches rows with an empty OpenId.
                String sql = "Delete from " + tableName + " where ServerPath=" + strTemp + " and currentUserID=" + custID.ToString() +
                    " and LockType=2" +
                    " and OpenId=" + strTemp2;
                ExecuteSQL(sql);
            }
            catch (Exception ex)
            {
                String err = ex.Message + " " + ex.StackTrace;
                LogUtil.LogError(err);
            }
        }

        // Drop every LockType=2 row of all users.
        public void DeleteLocalLocks()
        {
            try
            {
                // No customer filter, so this clears LockType 2 rows of every user in the file.
                String sql = "Delete from " + tableName + " where LockType=2";
                ExecuteSQL(sql);
            }
            catch (Exception ex)
            {
                String err = ex.Message + " " + ex.StackTrace;
                LogUtil.LogError(err);
            }
        }

        /// <summary>
        /// True when any row of any lock type exists for the user and path; a corrupted database
        /// closes the connection but still returns what was found.
        /// </summary>
        public bool IsExistPath(string serverPath, long custID)
        {
            try
            {
                bool b = false;
                String strTemp = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(serverPath);
                string sql = $"SELECT * FROM {tableName} WHERE  currentUserID={custID} AND ServerPath={strTemp};";
                lock (safeMultipleThreadLock)
                {
                    if (sqliteConnection == null)
                    {
                        LogShellWrHelper.shellLogWriter.SaveLog("sqliteConnection is null", false);
                        OpenDB();
                    }
                    UtilitySQLiteCommands comand = new UtilitySQLiteCommands();
                    IEnumerable<List<object>> listData = comand.ExecuteReader(sql, sqliteConnection);

                    if (listData != null)
                    {
                        IEnumerator<List<object>> enumer = listData.GetEnumerator();

                        while (enumer.MoveNext())
                        {
                            b = true;
                            break;
                        }
                    }

                    if (comand.IsDBCorrupted)
                    {
                        CloseDB();
                    }

                    return b;
                }
            }
            catch (Exception)
            {

            }

            // Reached only after an exception, which is swallowed without logging, so a failure
            // reads the same as an absent path.
            return false;
        }

        /// <summary>
        /// Central write path: takes the shared lock, opens the connection if needed, runs the
        /// statement and closes the connection on a corruption report so the next call reopens it.
        /// Returns the number UtilitySQLiteCommands.ExecuteSQL gives back.
        /// </summary>
        public int ExecuteSQL(String sql)
        {
            lock (safeMultipleThreadLock)
            {
                if (sqliteConnection == null)
                {
                    OpenDB();
                }
                UtilitySQLiteCommands comand = new UtilitySQLiteCommands();
                int i = comand.ExecuteSQL(sql, sqliteConnection);
                if (comand.IsDBCorrupted)
                {
                    CloseDB();
                }

                return i;
            }
        }

        /// <summary>
        /// Runs the statement with named parameters on this instance's connection under the shared
        /// lock, and closes the connection on a corruption report like ExecuteSQL.
        /// </summary>
        public int ExecuteSQLWithParameters(String sql, IDictionary<string, object> data, SQLiteConnection sqlConnect)
        {
            lock (safeMultipleThreadLock)
            {
                if (sqliteConnection == null)
                {
                    OpenDB();
                }
                UtilitySQLiteCommands comand = new UtilitySQLiteCommands();
                int i = comand.ExecuteSQLWithParameters(sql, data, sqliteConnection);
                if (comand.IsDBCorrupted)
                {
                    CloseDB();
                }

                return i;
            }
        }

        /// <summary>
        /// Decides whether a folder's lock list may be refreshed now. The share root and share
        /// user-name folders are refused even when forced; a forced call otherwise always passes; a
        /// normal call is refused while a stored block time for the same path, compared ignoring
        /// case, has not yet passed. Exceptions are logged and return false.
        /// </summary>
        public bool AllowToRefreshLockList(string path, bool bForceRefresh)
        {

            lock (safeRefreshLockListLock)
            {
                try
                {
                    if (bDebug)
                    {
                        LogUtil.LogInfo("AllowToRefreshLockList start to " + path + ", time:" + DateTime.Now.ToString());
                    }
                    if (UtilitySQLiteCommands.IsSharePath(path))
                    {
                        // Checked before bForceRefresh, so a forced refresh of these paths is
                        // still refused.
                        if (path == "\\\\" || UtilitySQLiteCommands.IsShareUserName(path))
                        {
                            if (bDebug)
                            {
                                LogUtil.LogInfo("AllowToRefreshLockList skip " + path);
                            }
                            return false;
                        }
                    }

                    if (bForceRefresh)
                    {
                        LogUtil.LogInfo("Force refresh lock list in \"" + path + "\"");
                        return true;
                    }

                    bool bAllow = true;
                    DateTime currentTime = DateTime.Now;

                    foreach (KeyValuePair<string, DateTime> kpv in this.lockListRefreshPathDict)
                    {
                        DateTime tempAllowRefreshTime = kpv.Value;

                        if (bDebug)
                        {
                            LogUtil.LogInfo("AllowToRefreshLockList checking \"" + kpv.Key + "\", time:" + tempAllowRefreshTime.ToString());
                        }
                        // For example after AddRefreshPath at 10:00:00 stores 10:00:10, a call at
                        // 10:00:05 is refused, one at exactly 10:00:10 is still refused because of
                        // <=, and one at 10:00:11 passes.
                        if (String.Compare(path, kpv.Key, true) == 0 && DateTime.Compare(currentTime, tempAllowRefreshTime) <= 0)
                        {
                            bAllow = false;
                            break;
                        }
                    }

                    if (!bAllow)
                    {
                        LogUtil.LogInfo("AllowToRefreshLockList do not allow \"" + path + "\" to refresh, time:" + DateTime.Now.ToString());
                    }

                    return bAllow;
                }
                catch (Exception ex)
                {
                    String err = ex.Message + " " + ex.StackTrace;
                    LogShellWrHelper.shellLogWriter.SaveLog(err, false);
                    LogUtil.LogError(ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Clears every block, so the next AllowToRefreshLockList call for any path passes.
        /// </summary>
        public void RemoveAllRefreshPath()
        {
            lock (safeRefreshLockListLock)
            {
                try
                {
                    this.lockListRefreshPathDict.Clear();
                }
                catch (Exception ex)
                {
                    String err = ex.Message + " " + ex.StackTrace;
                    LogUtil.LogError(ex);
                }
            }
        }

        /// <summary>
        /// Starts or restarts the refresh block for a path; an empty or null path is ignored.
        /// </summary>
        public void AddRefreshPath(string addPath)
        {
            lock (safeRefreshLockListLock)
            {
                try
                {
                    if (bDebug)
                    {
                        LogUtil.LogInfo("AllowToRefreshLockList add \"" + addPath + "\", time:" + DateTime.Now.ToString());
                    }
                    if (!String.IsNullOrEmpty(addPath))
                    {
                        // Each call pushes the block forward to now plus allowRefreshTimeSpan, so
                        // repeated adds keep a busy folder blocked.
                        DateTime tempAllowRefreshTime = DateTime.Now.AddSeconds(allowRefreshTimeSpan);
                        // The dictionary's default comparer is case-sensitive, so "\A" and "\a"
                        // become separate entries, while AllowToRefreshLockList matches them
                        // ignoring case and stops at the first unexpired one.
                        if (!this.lockListRefreshPathDict.ContainsKey(addPath))
                        {
                            this.lockListRefreshPathDict.Add(addPath, tempAllowRefreshTime);
                            if (bDebug)
                            {
                                LogUtil.LogInfo("AllowToRefreshLockList allow to add \"" + addPath + "\", time:" + tempAllowRefreshTime.ToString());
                            }

                        }
                        else
                        {
                            lockListRefreshPathDict[addPath] = tempAllowRefreshTime;
                            if (bDebug)
                            {
                                LogUtil.LogInfo("AllowToRefreshLockList allow to modify \"" + addPath + "\", time:" + tempAllowRefreshTime.ToString());
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    String err = ex.Message + " " + ex.StackTrace;
                    LogShellWrHelper.shellLogWriter.SaveLog(err, false);
                    LogUtil.LogError(ex);
                }
            }
        }
    }
}
