using System;
using System.Collections.Generic;

using SQLite;

using TALRORO.Common;
using TALRORO.Common.WebDAV;
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.Common.Util;

using System.IO;

namespace WebDAV.SQLiteClient
{
    /// <summary>
    /// The only instance state is the corruption flag, so callers sharing one instance see
    /// corruption reported by any of its calls; the static helpers never touch it.
    /// </summary>
    public class UtilitySQLiteCommands
    {
        
        /// <summary>
        /// Starts false in the constructor; within this class only ProcessSQLiteException sets it
        /// and nothing clears it, so callers reset it through the property after handling it.
        /// </summary>
        private bool bDBCorrupted;

        /// <summary>
        /// When sqlite code exception happded, it will be set
        /// then we can know check db integrity
        /// </summary>
        public bool IsDBCorrupted
        {
            get { return bDBCorrupted; }
            set { bDBCorrupted = value; }
        }

        public UtilitySQLiteCommands()
        {            
            bDBCorrupted = false;            
        }

        /// <summary>
        /// Threshold in milliseconds: a statement taking longer than 100 is written with
        /// LogUtil.LogPerf; exactly 100 is not logged.
        /// </summary>
        private int logSQLPerfDuration = 100; 
        
        /// <summary>
        /// Goes through ExecuteSQL, so failure comes back as -1 and is logged rather than thrown;
        /// the caller pairs it with CommitTransaction on the same connection.
        /// </summary>
        public int BeginTransaction(SQLiteConnection sqlConnect)
        {
            const string sql = "begin transaction";

            return ExecuteSQL(sql, sqlConnect);
        }

        public int CommitTransaction(SQLiteConnection sqlConnect)
        {
            const string sql = "commit transaction";

            return ExecuteSQL(sql, sqlConnect);
        }

        public int SetDBVersion(int version, SQLiteConnection sqlConnect)
        {
            string sql = String.Format("PRAGMA user_version = {0};", version);            
            return ExecuteSQL(sql, sqlConnect);
        }

        /// <summary>
        /// return db version, if >0 is version
        /// </summary>
        /// <param name="sqlConnect"></param>
        /// <returns></returns>
        public int GetDBVersion(SQLiteConnection sqlConnect)
        {
            // Returns the first cell of the first row, parsed by StrToInt with default 0. A
            // database whose version was never set reports 0, so -1 means the query yielded no row
            // at all, for example after an SQLite error that ExecuteReader logged.
            string sql = String.Format("PRAGMA user_version;"); 
            IEnumerable<List<object>> reader = ExecuteReader(sql, sqlConnect);
            if (reader != null)
            {
                foreach (var row in reader)
                {
                    return row[0].StrToInt(0);
                }
            }

            return -1;
        }

        /// <summary>
        /// Runs the caller's query and returns true when any string cell in any row equals
        /// columnName, ignoring case. Non-string cells are skipped, and a match in any string
        /// column counts, not only in a column that holds names.
        /// </summary>
        public bool IsColumnExisting(string sql, SQLiteConnection sqlConnect, string columnName)
        {
            IEnumerable<List<object>> reader = ExecuteReader(sql, sqlConnect);
            if (reader != null)
            {
                foreach (var row in reader)
                {
                    // A List<object> is always a generic type, so in practice this only filters
                    // out null rows.
                    if (row != null && row.GetType().IsGenericType)
                    {
                        foreach (var cell in row)
                        {
                            if (cell.GetType() == typeof(System.String)
                                && string.Compare(cell.ToString(), columnName, true) == 0)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// An iterator: nothing runs until enumeration starts, so the query, error logging and
        /// timing all happen on the first MoveNext, and enumerating twice runs the query twice.
        /// Rows are yielded in the order the result dictionary enumerates them.
        /// </summary>
        public IEnumerable<List<object>> ExecuteReader(string sql, SQLiteConnection sqlConnect)
        {
            DateTime dtStart = DateTime.Now;

            Dictionary<int, List<object>> result = null;
            try
            {
                BaseSQLiteCommand comm = new BaseSQLiteCommand(sqlConnect);
                comm.CommandText = sql;

                result = comm.ExecuteQuery();
            }
            catch (SQLiteException sep)
            {
                LogWriter log = LogShellWrHelper.shellLogWriter;
                log.SaveLog(String.Format("SQLite error, error={0}, error={1} sql={2}", sep.Result, sep.Message, sql), false);
                ProcessSQLiteException(sep, sql);
            }

            // A non-null but empty result yields nothing and skips the "no data" log.
            if (result != null)
            {
                foreach (KeyValuePair<int, List<object>> localResult in result)
                {
                    yield return localResult.Value;
                }
            }
            else
            {
                LogShellWrHelper.shellLogWriter.SaveLog("sql:" + sql + " is no data", false);
            }

            // This code runs only after the caller has read every row. If the caller stops early,
            // as GetDBVersion does by returning on the first row, no timing is recorded.
            TimeSpan ts = DateTime.Now.Subtract(dtStart);
            if (ts.TotalMilliseconds > logSQLPerfDuration)
            {
                LogUtil.LogPerf($"UtilitySQLiteCommands ExecuteReader SQL={sql}, affectedRows={(result != null ? result.Count : 0)} cost={ts.TotalMilliseconds}ms");
            }
        }
        
        /// <summary>
        /// Returns ExecuteNonQuery's value parsed by StrToInt with default 0 (the affected-row
        /// count). It returns -1 both for a null connection and for any exception, so the return
        /// value cannot tell the two apart.
        /// </summary>
        public int ExecuteSQL(string sql, SQLiteConnection sqlConnect)
        {
            DateTime dtStart = DateTime.Now;
            int result = 0;
            try
            {
                // Returning from inside try still runs the finally block, which logs nothing
                // because almost no time has passed.
                if(sqlConnect == null)
                {
                    return (-1);
                }

                BaseSQLiteCommand comm = new BaseSQLiteCommand(sqlConnect);
                comm.CommandText = sql;

                result = comm.ExecuteNonQuery().StrToInt(0);                
                comm.Dispose();

                return result;
            }
            catch (SQLiteException sep)
            {
                ProcessSQLiteException(sep, sql);
            }
            catch (Exception ex)
            {
                string strLog = ex.Message + " " + sql + " " + ex.StackTrace;
                LogUtil.LogError(strLog);
            }
            finally
            {
                // Runs on every exit path. After an exception result is still 0, so the perf line
                // then shows result=0, not the -1 that is returned.
                TimeSpan ts = DateTime.Now.Subtract(dtStart);
                if (ts.TotalMilliseconds > logSQLPerfDuration)
                {
                    LogUtil.LogPerf($"UtilitySQLiteCommands ExecuteSQL SQL={sql}, result={result} cost={ts.TotalMilliseconds}ms");
                }
            }

            return (-1);
        }

        /// <summary>
        /// Maps SQLite's thread-safety query onto a bool: 0, which SQLite returns when built
        /// without mutexes, gives false, and any other value gives true.
        /// </summary>
        public bool IsSqlite3Threadsafe(SQLiteConnection sqlConnect)
        {
            BaseSQLiteCommand comm = new BaseSQLiteCommand(sqlConnect);

            int result = comm.Sqlite3Threadsafe();
            if(result == 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Values are substituted as text, not bound: with data {":name": "O'Brien"}, where name =
        /// :name becomes where name = 'O''Brien'. Every value, numbers included, becomes a quoted
        /// string, e.g. 5 is written as '5'. Returns the affected-row count, or -1 like ExecuteSQL.
        /// </summary>
        public int ExecuteSQLWithParameters(string sql, IDictionary<string, object> data, SQLiteConnection sqlConnect)
        {
            DateTime dtStart = DateTime.Now;
            int result = 0;
            try
            {
                if (sqlConnect == null)
                {
                    return (-1);
                }

                BaseSQLiteCommand comm = new BaseSQLiteCommand(sqlConnect);

                // With null data the SQL runs unchanged, with no substitution.
                if (data != null)
                {
                    //ConvertSqlStatementToStrValue               
                    sql = ReplaceParameters(sql, data);

                    comm.CommandText = sql;
                }
                else
                {
                    comm.CommandText = sql;
                }

                result = comm.ExecuteNonQuery();
                comm.Dispose();
                comm = null;

                return result;
            }
            catch (SQLiteException sep)
            {
                // sql was reassigned above, so this log and the perf line show the statement after
                // substitution.
                ProcessSQLiteException(sep, sql);
            }
            catch (Exception ex)
            {
                string strLog = ex.Message + " " + sql + " " + ex.StackTrace;
                LogUtil.LogError(strLog);
            }
            finally
            {
                TimeSpan ts = DateTime.Now.Subtract(dtStart);
                if (ts.TotalMilliseconds > logSQLPerfDuration)
                {
                    LogUtil.LogPerf($"UtilitySQLiteCommands ExecuteSQLWithParameters SQL={sql}, result={result} cost={ts.TotalMilliseconds}ms");
                }
            }

            return (-1);
        }

        private static string ReplaceParameters(string sql, IDictionary<string, object> data)
        {
            var sb = new System.Text.StringBuilder();
            int i = 0;
            while (i < sql.Length)
            {
                string matchKey = null;
                object matchValue = null;
                foreach (var row in data)
                {
                    // Empty keys are skipped; matched, they would add nothing to i and the loop
                    // would never advance.
                    if (!string.IsNullOrEmpty(row.Key)
                        && (matchKey == null || row.Key.Length > matchKey.Length)
                        && i + row.Key.Length <= sql.Length
                        && string.CompareOrdinal(sql, i, row.Key, 0, row.Key.Length) == 0)
                    {
                        matchKey = row.Key;
                        matchValue = row.Value;
                    }
                }

                if (matchKey == null)
                {
                    sb.Append(sql[i]);
                    i++;
                }
                else
                {
                    // A null value is turned into "" before quoting, so it becomes an empty quoted
                    // string '' rather than SQL NULL.
                    sb.Append(ConvertSqlStatementToStrValue(matchValue?.ToString() ?? "") ?? "");
                    i += matchKey.Length;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Unique-constraint failures are left out of the error log by the message test; the listed
        /// file-level result codes set IsDBCorrupted. The method only records the condition and
        /// closes nothing itself.
        /// </summary>
        private void ProcessSQLiteException(SQLiteException sep, string sql)
        {
            if (sep == null)
            {
                return;
            }

            if(sep.Message.IndexOf("UNIQUE constraint failed:", StringComparison.OrdinalIgnoreCase) < 0)
            {
                LogUtil.LogError($"SQLite error, error={sep.Result}, error={sep.Message} sql={sql}");
            }

            // Other codes, such as Busy or Constraint, are logged but leave the flag unchanged.
            if (sep.Result == SQLite3.Result.Corrupt
                 || sep.Result == SQLite3.Result.AccessDenied
                 || sep.Result == SQLite3.Result.CannotOpen
                 || sep.Result == SQLite3.Result.IOError
                 || sep.Result == SQLite3.Result.ReadOnly
                 || sep.Result == SQLite3.Result.NonDBFile)
            {
                LogUtil.LogError($"SQLite error, error={sep.Result}, current connect has been closed, it will check db.");
                IsDBCorrupted = true;
            }
        }

        /// <summary>
        /// Produces SQL literal text: null becomes the bare keyword null, and anything else is
        /// single-quoted with inner quotes doubled, e.g. it's becomes 'it''s'; an empty string
        /// becomes ''.
        /// </summary>
        public static string ConvertSqlStatementToStrValue(string strValue)
        {
            if (strValue == null) return "null";
            return "'" + FilterInvalidSqlChars(strValue) + "'";
        }

        /// <summary>
        /// Doubles each single quote, the SQL way to write one inside a quoted literal; null and
        /// empty come back unchanged, and no other character is altered.
        /// </summary>
        public static string FilterInvalidSqlChars(string str)
        {
            if (str == null || str == "")
            {
                return str;
            }

            string[] searchFor = new[] { "'" };
            str = str.Replace(searchFor[0], "''");

            return str;
        }

        /// <summary>
        /// Builds the path of filename inside a DB folder under WebDAVCacheDir's root, creating
        /// that folder on first use so the file can be opened at once.
        /// </summary>
        public static string GetShellDBFilePath(string filename)
        {
            string cacheRootPath = Path.Combine(WebDAVCacheDir.GetCacheRootPath(), "DB");
            if (!Directory.Exists(cacheRootPath))
            {
                Directory.CreateDirectory(cacheRootPath);
            }

            return Path.Combine(cacheRootPath, filename);
        }

        /// <summary>
        /// Truncates both times to whole seconds by subtracting their sub-second ticks, then
        /// compares: 12:00:01.900 and 12:00:01.100 give 0, while 12:00:01.900 and 12:00:02.000
        /// still give -1. DateTime.Compare ignores Kind, so both values need the same time basis.
        /// </summary>
        public static int CompareTimesIgnoreMilliseconds(DateTime t1, DateTime t2)
        {
            DateTime t11 = t1.AddTicks(-(t1.Ticks % TimeSpan.TicksPerSecond));
            DateTime t22 = t2.AddTicks(-(t2.Ticks % TimeSpan.TicksPerSecond));

            return DateTime.Compare(t11, t22);
        }

        public static bool FileOrDirectoryExists(string path)
        {
            return Directory.Exists(path) || File.Exists(path);
        }

        /// <summary>
        /// 当本地密码锁激活，只需要WebDAV实现自己，所以path都不含/wellanoshare
        /// 但是应用在mount文件夹时，需要加/wellanoshare
        /// 和上面不属于同一个逻辑，仅为了外网映射驱动时使用
        /// 
        /// 为了和mount的文件夹中应用，允许互传，不再使用/wellanoshare
        /// </summary>
        /// <param name="serverPath"></param>
        /// <returns></returns>
        public static string ConvertWellanoShareToRealSharePath(string serverPath)
        {
            // Null or empty input returns null, not an empty string.
            if(string.IsNullOrEmpty(serverPath))
            {
                return null;
            }
            // Produces a backslash path with a double-backslash root: /wellanoshare becomes \\,
            // /wellanoshare/a/b becomes \\a\b, and the backslash marker works the same way. Any
            // other path only has / turned into \, e.g. /a/b becomes \a\b. Markers are found
            // case-insensitively anywhere in the path, and anything before a marker is dropped.
            string outPath = serverPath;
            //以下代码是省驱动器，外网映射网络驱动时和密码锁同时使用
            if (outPath.IndexOf("/wellanoshare", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (string.Compare(outPath, "/wellanoshare", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    outPath = "//";
                }
                else
                {
                    int iIndex = outPath.IndexOf("/wellanoshare/", StringComparison.OrdinalIgnoreCase);
                    // A path containing /wellanoshare but not /wellanoshare/, such as
                    // /wellanoshare2, keeps its text and only has its slashes converted.
                    if (iIndex >= 0)
                    {
                        outPath = "//" + outPath.Substring(iIndex + "/wellanoshare/".Length);
                    }
                }
                outPath = outPath.Replace("/", "\\");
            }
            else if (outPath.IndexOf("\\drivehqshare", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (string.Compare(outPath, "\\drivehqshare", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    outPath = "\\\\";
                }
                else
                {
                    int iIndex = outPath.IndexOf("\\drivehqshare\\", StringComparison.OrdinalIgnoreCase);
                    if (iIndex >= 0)
                    {
                        outPath = "\\\\" + outPath.Substring(iIndex + "\\drivehqshare\\".Length);
                    }
                }
                outPath = outPath.Replace("/", "\\");
            }
            else
            {
                //mount文件夹内地方都不带share
                outPath = outPath.Replace("/", "\\");
            }

            return outPath;
        }

        /// <summary>
        /// Drops one trailing backslash but keeps the roots \ and \\ whole: \\a\b\ becomes \\a\b,
        /// and \a\\ loses only one character to become \a\. Empty input returns null.
        /// </summary>
        public static string RemovePathBackslash(string path)
        {
            if(string.IsNullOrEmpty(path))
            {
                return null;
            }
            if (path != "\\" && path != "\\\\" && path.EndsWith("\\"))
            {
                path = path.Remove(path.Length - 1);
            }
            return path;
        }

        /// <summary>
        /// Joins with one separator unless the parent already ends in one: \\ + a gives \\a, \\x +
        /// a gives \\x\a, \x\ + a gives \x\a, and one trailing backslash is then removed. A leading
        /// backslash on subPath is kept, so \x + \a gives \x\\a. parentPath must not be null, since
        /// EndsWith would throw.
        /// </summary>
        public static string ServerPathCombine(string parentPath, string subPath)
        {
            string outPath = "";
            if (parentPath == "\\" || parentPath == "\\\\")
            {
                outPath = parentPath + subPath;
            }
            else if (parentPath.EndsWith("\\"))
            {
                outPath = parentPath + subPath;
            }
            else
            {
                outPath = parentPath + "\\" + subPath;
            }

            return RemovePathBackslash(outPath);
        }        

        /// <summary>
        /// Works in two phases. The first checks for a positive cusID and an existing path, and
        /// makes the global WellaNoSystem customer carry cusID, replacing it when the id differs;
        /// IsPathInMappedDrive has the same side effect. The second matches the path's drive letter
        /// against each mapped drive and builds the server path. Returns null for a non-positive
        /// id, a missing path, no matching drive or any exception; bDebug only adds log lines.
        /// </summary>
        public static string ConvertLocalPathtToServerPath(string localPath, long cusID, bool bDebug = false)
        {
            try
            {
                if (cusID <= 0)
                {
                    LogShellWrHelper.shellLogWriter.SaveLog("Path:" + localPath + ", cusID is null", true);
                    return null;
                }

                if (WellaNoSystem.Instance.Customer == null)
                {
                    LogShellWrHelper.shellLogWriter.SaveLog("Path:" + localPath + ", create customer", true);
                    WellaNoSystem.Instance.Customer = new Customers
                    {
                        CustomerID = cusID
                    };
                }
                else if (WellaNoSystem.Instance.Customer.CustomerID != cusID)
                {
                    WellaNoSystem.Instance.Customer = new Customers
                    {
                        CustomerID = cusID
                    };

                    if (bDebug)
                    {
                        LogShellWrHelper.shellLogWriter.SaveLog($"WellaNoSystem CustomerID:{WellaNoSystem.Instance.Customer.CustomerID}", true);
                    }
                }

                if (bDebug)
                {
                    LogShellWrHelper.shellLogWriter.SaveLog("Check local path:" + localPath, true);
                }

                if (!FileOrDirectoryExists(localPath))
                {
                    if (bDebug)
                    {
                        LogShellWrHelper.shellLogWriter.SaveLog(localPath + " is not exists", false);
                    }
                    return null;
                }
            }
            catch (Exception ex)
            {
                string strLog = ex.Message + " " + ex.StackTrace;
                LogShellWrHelper.shellLogWriter.SaveLog("Path:" + localPath + ", " + strLog, false);
                LogUtil.LogError(strLog);
                return null;
            }

            try
            {
                if (bDebug)
                {
                    LogShellWrHelper.shellLogWriter.SaveLog("Get mapped drives", true);
                }
                // Only the first character is taken as the drive letter, and Substring(3) below
                // skips the X:\ prefix, so localPath must have the form X:\....
                string localDrive = localPath.Substring(0, 1);
                List<DirInfo> localDiskList = MappedDrives.ReadXML();
                foreach (DirInfo disk in localDiskList)
                {
                    if (bDebug)
                    {
                        LogShellWrHelper.shellLogWriter.SaveLog("Drive:" + disk.driveLetter + ", check:" + localDrive, true);
                    }
                    
                    //format like =  A
                    if (string.Compare(disk.driveLetter, localDrive, true) == 0)
                    {
                        string serverPath = disk.cloudPath;
                        serverPath = ConvertWellanoShareToRealSharePath(serverPath);

                        if (bDebug)
                        {
                            LogShellWrHelper.shellLogWriter.SaveLog("Get parent sever path:" + serverPath, true);
                        }

                        // Example: drive E mapped to /wellanoshare/team turns E:\docs\a.txt into
                        // dir docs\a.txt, parent \\team and result \\team\docs\a.txt. E:\ alone
                        // gives an empty dir and, after the trailing backslash is stripped,
                        // \\team. The second conversion then only changes slashes, because the
                        // marker is already gone.
                        string dir = localPath.Substring(3);
                        string serverFullPath = ServerPathCombine(serverPath, dir);
                        serverFullPath = ConvertWellanoShareToRealSharePath(serverFullPath);
                        serverFullPath = RemovePathBackslash(serverFullPath);

                        if (bDebug)
                        {
                            LogShellWrHelper.shellLogWriter.SaveLog("Get sever path:" + serverFullPath, true);
                        }

                        return serverFullPath;
                    } //end
                }
            }
            catch (Exception ex)
            {
                string strLog = ex.Message + " " + ex.StackTrace;
                LogShellWrHelper.shellLogWriter.SaveLog("Path:" + localPath + ", " + strLog, false);
                LogUtil.LogError(strLog);
            }

            return null;
        }

        /// <summary>
        /// Appends :\ unless the text already contains it, so E becomes E:\ and E:\ stays as it is;
        /// a null letter throws on Contains.
        /// </summary>
        public static string GetDrivePathFromDriveLetter(string driveLetter)
        {
            string path = driveLetter;
            if(!driveLetter.Contains(":\\"))
            {
                path = path + ":\\";
            }
            return path;
        }

        /// <summary>
        /// Same validation and customer update as ConvertLocalPathtToServerPath, but it only
        /// reports whether any mapped drive matches. The test is a case-insensitive search for X:\
        /// in localPath, e.g. X:\ is found in X:\Work\1.luc.
        /// </summary>
        public static bool IsPathInMappedDrive(string localPath, long cusID, bool bDebug = false)
        {
            try
            {
                if (cusID <= 0)
                {
                    LogShellWrHelper.shellLogWriter.SaveLog("Path:" + localPath + ", cusID is null", true);
                    return false;
                }

                if (WellaNoSystem.Instance.Customer == null)
                {
                    LogShellWrHelper.shellLogWriter.SaveLog("Path:" + localPath + ", create customer", true);
                    WellaNoSystem.Instance.Customer = new Customers
                    {
                        CustomerID = cusID
                    };
                }
                else if (WellaNoSystem.Instance.Customer.CustomerID != cusID)
                {
                    WellaNoSystem.Instance.Customer = new Customers
                    {
                        CustomerID = cusID
                    };
                    if (bDebug)
                    {
                        LogShellWrHelper.shellLogWriter.SaveLog($"WellaNoSystem CustomerID:{WellaNoSystem.Instance.Customer.CustomerID}", true);
                    }
                }

                if (bDebug)
                {
                    LogShellWrHelper.shellLogWriter.SaveLog("Check local path:" + localPath, true);
                }

                if (!FileOrDirectoryExists(localPath))
                {
                    if (bDebug)
                    {
                        LogShellWrHelper.shellLogWriter.SaveLog(localPath + " is not exists", false);
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                string strLog = ex.Message + " " + ex.StackTrace;
                LogShellWrHelper.shellLogWriter.SaveLog("Path:" + localPath + ", " + strLog, false);
                LogUtil.LogError(strLog);
                return false;
            }

            try
            {
                if (bDebug)
                {
                    LogShellWrHelper.shellLogWriter.SaveLog("Get mapped drives", true);
                }
                List<DirInfo> localDiskList = MappedDrives.ReadXML();
                foreach (DirInfo disk in localDiskList)
                {
                    if (bDebug)
                    {
                        LogShellWrHelper.shellLogWriter.SaveLog("Drive:" + disk.driveLetter + ", check:" + disk.driveName, true);
                    }

                    //localPath format like =X:\Work\1.luc
                    if (localPath.IndexOf(GetDrivePathFromDriveLetter(disk.driveLetter), StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        return true;
                    } //end
                }
            }
            catch (Exception ex)
            {
                string strLog = ex.Message + " " + ex.StackTrace;
                LogShellWrHelper.shellLogWriter.SaveLog("Path:" + localPath + ", " + strLog, false);
                LogUtil.LogError(strLog);
            }

            return false;
        }

        public static bool IsSharePath(string path)
        {
            if(string.IsNullOrEmpty(path))
            {
                return false;
            }
            string sub = @"\\";

            int i = path.IndexOf(sub, 0);
            if (i != 1 && path.StartsWith(@"\\"))//(1)开始包含"\\"
            {
                return true;                
            }

            return false;
        }

        /// <summary>
        /// After one trailing backslash is dropped, true when the last backslash sits at index 1,
        /// i.e. \\name with no further segment. \\alice and \\alice\ give true, \\alice\docs gives
        /// false, and the bare root \\ is rejected explicitly.
        /// </summary>
        public static bool IsShareUserName(string path)
        {
            if(!IsSharePath(path))
            {
                return false;
            }

            if (path.Equals(@"\\")) return false;
            if (path != "\\" && path != "\\\\" && path.EndsWith("\\"))
            {
                path = path.Remove(path.Length - 1);
            }

            //如果最后一个\仍然在索引为1的地方说明第三次分配"\"****index=-1表示无匹配
            int subscript = 1;
            int index = path.LastIndexOf(@"\");
            if (subscript == index)
            {
                return true;
            }
            return false;
        }

        public static bool IsShareName(string path)
        {
            if(!IsSharePath(path))
            {
                return false;
            }

            if(IsShareUserName(path))
            {
                return false;
            }
            if (path != "\\" && path != "\\\\" && path.EndsWith("\\"))
            {
                path = path.Remove(path.Length - 1);
            }
            var lastIndex = path.LastIndexOf(@"\");
            if (lastIndex != -1)
            {
                string remainStr = path.Substring(0, lastIndex);
                return IsShareUserName(remainStr);
            }
            return false;
        }

        /// <summary>
        /// Cuts trailing segments until IsShareName accepts what is left, so \\alice\docs\a\b.txt
        /// yields \\alice\docs. If no prefix qualifies, the loop stops once no backslash remains,
        /// e.g. \\alice gives an empty string and C:\a gives C:. path must not be null.
        /// </summary>
        public static string GetShareNamePath(string path)
        {
            string shareUserNamePath = path;
            while (!IsShareName(shareUserNamePath))
            {
                var lastIndex = shareUserNamePath.LastIndexOf(@"\");
                if (lastIndex != -1)
                {
                    shareUserNamePath = shareUserNamePath.Substring(0, lastIndex);
                }
                else
                {
                    break;
                }
            }

            return shareUserNamePath;
        }

        /// <summary>
        /// Skips the first two characters without checking them and returns the next segment:
        /// \\alice\docs gives alice, or \\alice with containPath. With no further backslash the
        /// input comes back whole, so \\alice gives \\alice even when containPath is false. Input
        /// of exactly two characters gives empty, and one character throws in Substring.
        /// </summary>
        public static string GetShareUserName(string path, bool containPath)
        {
            if (string.IsNullOrEmpty(path))
            {
                return String.Empty;
            }

            string remainStr = path.Substring(2);
            if (string.IsNullOrEmpty(remainStr))
            {
                return string.Empty;
            }

            int index = remainStr.IndexOf('\\');
            if (index == -1)
            {
                return path;
            }

            string remainStr2 = remainStr.Substring(0, index);
            if (containPath)
            {
                return "\\\\" + remainStr2;
            }
            return remainStr2;
        }
    }
}
