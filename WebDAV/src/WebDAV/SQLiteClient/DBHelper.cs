/*
 * Opens a per-service SQLite database file under the WebDAV cache folder and runs SQL text against
 * it, with values spliced into the statement as quoted literals. Each query or command method
 * takes the process-wide dbLock, borrows a connection from the DriveSqliteClient pool through
 * Open, and returns it through Close(db) in a finally block. Calls that take longer than
 * logPerfDuration milliseconds are logged with their SQL. Certain SQLite failures are routed
 * through ProcessSQLiteException, which logs them and may close the shared static connection.
 * DBHelperPool keeps up to five reusable DBHelper instances in a static queue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using SQLite;
using System.Linq;
using System.IO;
using TALRORO.Common.Util;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace WebDAV.SQLiteClient
{
    ///<summary>
    ///数据库实例操作类
    ///</summary>
    public class DBHelper
    {
        /// <summary>
        /// The version is part of the file name, so raising it makes new instances open a different
        /// database file.
        /// </summary>
        public static int dbFileVersion = 6;  //升级后不再兼容旧版本，需要修改数据库文件名
        /// <summary>
        /// Built once during static initialisation, so the version number is fixed into the
        /// template then; the {0} slot is filled with SvcID. For example, version 6 and SvcID "abc"
        /// give "TALROROWebDAVv6abc.sqlite".
        /// </summary>
        private static string _dbTmpName = "TALROROWebDAVv" + dbFileVersion + "{0}.sqlite";
        /// <summary>
        /// Shared by every DBHelper instance, so at most one statement runs at a time across the
        /// process through these methods.
        /// </summary>
        internal static readonly object dbLock = new object();
        /// <summary>
        /// Cache of table-existence results keyed by lower-cased table name, shared by all
        /// instances.
        /// </summary>
        private static ConcurrentDictionary<string, bool> dictTables = new ConcurrentDictionary<string, bool>();
        /// <summary>
        /// Threshold in milliseconds above which a statement's elapsed time is written to the
        /// performance log.
        /// </summary>
        private static int logPerfDuration = 100;
        /// <summary>
        /// Read only when a DBHelper is constructed, so it must be set before the first instance is
        /// created or a differently named file is used.
        /// </summary>
        public static string SvcID = "";
        private static SQLiteConnection dbConn = null;

        /// <summary>
        /// Per-instance connection pool bound to one database file path.
        /// </summary>
        private DriveSqliteClient.SQLiteConn sqlConn;
        /// <summary>
        /// When true, every Close(db) also closes the pool's idle connections instead of keeping
        /// them for reuse.
        /// </summary>
        private bool autoReleasePool;

        public static string GetDbFileName()
        {
            return string.Format(_dbTmpName, SvcID);
        }

        public DBHelper() : this(false)
        {
        }
        /// <summary>
        /// Resolves the full file path once; the folder is created on demand by GetDbFilePath.
        /// </summary>
        public DBHelper(bool autoReleasePool)
        {
            this.autoReleasePool = autoReleasePool;
            string fileName = GetDbFileName();
            fileName = GetDbFilePath(fileName);
            sqlConn = new DriveSqliteClient.SQLiteConn(fileName);
        }
        private string GetDbFilePath(string filename)
        {

            string dbFolder = Path.Combine(TALRORO.Common.Util.WebDAVCacheDir.GetCacheRootPath(), "DB");
            if (!Directory.Exists(dbFolder))
            {
                Directory.CreateDirectory(dbFolder);
            }
            return Path.Combine(dbFolder, filename);
        }

        public SQLiteConnection Open()
        {
            return sqlConn.GetConn();
        }

        /// <summary>
        /// Hands the connection back to this instance's pool rather than disposing it; a null
        /// argument does nothing.
        /// </summary>
        public void Close(SQLiteConnection db)
        {
            if (db != null)
            {
                sqlConn.ReleaseConn(db);
                if (autoReleasePool)
                {
                    sqlConn.CloseIdleConns();
                }
            }
        }

        public void Close()
        {
            if (dbConn != null)
            {
                dbConn.Close();
                dbConn.Dispose();
                dbConn = null;
            }
        }

        /// <summary>
        /// Only a cached true answer skips the query: a cached false is queried again each time,
        /// and because TryAdd never overwrites, the stored false stays even after the table
        /// appears. The name is matched case-insensitively in the cache but passed as a quoted
        /// literal to sqlite_master.
        /// </summary>
        public bool CheckTableExists(string tableName)
        {
            bool rst = false;
            if (dictTables.TryGetValue(tableName.ToLower(), out rst))
            {
                if (rst)
                {
                    return rst;
                }
            }
            string sql = " select count(*) from sqlite_master where type ='table' and name = " + ToSqlStrValue(tableName);
            // A null or non-numeric scalar result (for example after an error) becomes 0, so the
            // table is reported as missing.
            int cnt = StringUtil.StrToInt(ExecuteScalar(sql), 0);
            rst = cnt > 0;
            dictTables.TryAdd(tableName.ToLower(), rst);
            return rst;
        }

        public static bool DeleteDataBase()
        {
            try
            {
                return true;
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex.Message + " " + ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// The rows are copied into a list before the lock is released, so the caller enumerates a
        /// finished result with no open command. Only SQLiteException is caught; other exceptions
        /// propagate after the finally block has released the connection.
        /// </summary>
        public IEnumerable<List<object>> ExecuteReader(string sql, IDictionary<string, object> data)
        {
            lock (dbLock)
            {
                SQLiteConnection db = Open();
                BaseSQLiteCommand cmd = new BaseSQLiteCommand(db);
                DateTime dtBegin = DateTime.Now;
                if (data != null)
                {
                    // Placeholder keys in data are replaced by quoted literal values in the SQL
                    // text; no bound parameters are used.
                    sql = SubstituteValues(sql, data);
                    cmd.CommandText = sql;
                }
                else
                {
                    cmd.CommandText = sql;
                }
                Dictionary<int, List<object>> dict = null;
                try
                {
                    dict = cmd.ExecuteQuery();
                }
                catch (SQLiteException sep)
                {
                    // After a SQLite error dict stays null, so the caller gets an empty list
                    // rather than an exception.
                    ProcessSQLiteException(sep, sql);
                }
                finally
                {
                    cmd.Dispose();
                    Close(db);
                    var diff = DateTime.Now.Subtract(dtBegin);
                    if (diff.TotalMilliseconds > logPerfDuration)
                    {
                        LogUtil.LogPerf($"DBHelper ExecuteReader SQL={sql}, affectedRows={(dict != null ? dict.Count : 0)} cost={diff.TotalMilliseconds}ms");
                    }
                }
                // Each row is a list of column values taken from the dictionary's values.
                return dict == null ? new List<List<object>>() : new List<List<object>>(dict.Values);
            }
        }

        /// <summary>
        /// Returns the affected-row count, or -1 if any exception was caught and logged.
        /// </summary>
        public int ExecuteSQL(string sql)
        {
            lock (dbLock)
            {
                DateTime dtBegin = DateTime.Now;
                int rVal = 0;
                SQLiteConnection db = null;
                BaseSQLiteCommand cmd = null;
                try
                {
                    db = Open();
                    cmd = new BaseSQLiteCommand(db);
                    cmd.CommandText = sql;
                    // The result passes through StrToInt with 0 as the default.
                    rVal = StringUtil.StrToInt(cmd.ExecuteNonQuery(), 0);
                    return rVal;
                }
                catch (SQLiteException sep)
                {
                    ProcessSQLiteException(sep, sql);
                    return -1;
                }
                catch (Exception ex)
                {
                    var str = ex.Message + " " + sql + " " + ex.StackTrace;
                    LogUtil.LogError(str);
                    return -1;
                }
                finally
                {
                    cmd?.Dispose();
                    Close(db);
                    var diff = DateTime.Now.Subtract(dtBegin);
                    if (diff.TotalMilliseconds > logPerfDuration)
                    {
                        LogUtil.LogPerf($"DBHelper ExecuteSQL SQL={sql}, result={rVal} cost={diff.TotalMilliseconds}ms");
                    }
                }
            }
        }

        /// <summary>
        /// Same flow as ExecuteSQL, but placeholders in data are substituted into the SQL first,
        /// and the logged SQL is the substituted text.
        /// </summary>
        public int ExecuteSQLWithParameters(string sql, IDictionary<string, object> data)
        {
            lock (dbLock)
            {
                DateTime dtBegin = DateTime.Now;
                int rVal = 0;
                SQLiteConnection db = null;
                BaseSQLiteCommand cmd = null;
                try
                {
                    db = Open();
                    cmd = new BaseSQLiteCommand(db);
                    if (data != null)
                    {
                        sql = SubstituteValues(sql, data);
                        cmd.CommandText = sql;
                    }
                    else
                    {
                        cmd.CommandText = sql;
                    }
                    rVal = cmd.ExecuteNonQuery();
                    return rVal;
                }
                catch (SQLiteException sep)
                {
                    ProcessSQLiteException(sep, sql);
                    return -1;
                }
                catch (Exception ex)
                {
                    var str = ex.Message + " " + sql + " " + ex.StackTrace;
                    LogUtil.LogError(str);
                    return -1;
                }
                finally
                {
                    cmd?.Dispose();
                    Close(db);
                    var diff = DateTime.Now.Subtract(dtBegin);
                    if (diff.TotalMilliseconds > logPerfDuration)
                    {
                        LogUtil.LogPerf($"DBHelper ExecuteSQLWithParameters SQL={sql}, result={rVal} cost={diff.TotalMilliseconds}ms");
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first column of the first row. A SQLiteException yields -1, while any other
        /// exception yields null, so callers see different values for the two failure kinds.
        /// </summary>
        public object ExecuteScalar(string sql)
        {
            lock (dbLock)
            {
                DateTime dtBegin = DateTime.Now;
                SQLiteConnection db = null;
                BaseSQLiteCommand cmd = null;
                try
                {
                    db = Open();
                    cmd = new BaseSQLiteCommand(db);
                    cmd.CommandText = sql;
                    Dictionary<int, List<object>> dict = cmd.ExecuteQuery();

                    object v = null;
                    // With an empty result, indexing key 0 throws; the general catch below turns
                    // that into a null return.
                    if (dict != null && dict[0] != null)
                    {
                        v = dict[0][0];
                    }
                    return v;
                }
                catch (SQLiteException sep)
                {
                    ProcessSQLiteException(sep, sql);
                    return -1;
                }
                catch (Exception ex)
                {
                    var str = ex.Message + " " + sql + " " + ex.StackTrace;
                    LogUtil.LogError(str);
                    return null;
                }
                finally
                {
                    cmd?.Dispose();
                    Close(db);
                    var diff = DateTime.Now.Subtract(dtBegin);
                    if (diff.TotalMilliseconds > logPerfDuration)
                    {
                        LogUtil.LogPerf($"DBHelper ExecuteScalar SQL={sql}, cost={diff.TotalMilliseconds}ms");
                    }
                }
            }
        }

        /// <summary>
        /// Calls dataSource repeatedly and inserts one row per returned dictionary until it returns
        /// null, all inside one transaction on a single connection.
        /// </summary>
        public bool BatchInsert(string sql, IDictionary<string, object> dictParams, Func<IDictionary<string, object>> dataSource)
        {
            lock (dbLock)
            {
                DateTime dtBegin = DateTime.Now;
                SQLiteConnection db = Open();
                db.BeginTransaction();
                try
                {
                    BaseSQLiteCommand cmd = new BaseSQLiteCommand(db);
                    string sqlTmp = sql;
                    IDictionary<string, object> data = null;
                    // The template in sqlTmp is substituted anew for each row so placeholders from
                    // earlier rows are not carried over.
                    while ((data = dataSource()) != null)
                    {
                        if (data != null)
                        {
                            sql = SubstituteValues(sqlTmp, data);
                            cmd.CommandText = sql;
                        }
                        else
                        {
                            cmd.CommandText = sql;
                        }
                        try
                        {
                            // A failing row is logged and skipped; the loop continues with the
                            // next row.
                            cmd.ExecuteNonQuery();
                        }
                        catch (SQLiteException sep)
                        {
                            ProcessSQLiteException(sep, sql);
                        }
                        catch (Exception ex)
                        {
                            var str = ex.Message + " " + sql + " " + ex.StackTrace;
                            // Unique-constraint violations are not logged, so duplicate rows are
                            // dropped without a log entry.
                            if (ex.Message.IndexOf("UNIQUE constraint failed:", StringComparison.OrdinalIgnoreCase) < 0)
                            {
                                LogUtil.LogError(str);
                            }
                        }
                    }
                    cmd.Dispose();
                }
                catch (Exception ex)
                {
                    var str = ex.Message + " " + sql + " " + ex.StackTrace;
                    if (ex.Message.IndexOf("UNIQUE constraint failed:", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        LogUtil.LogError(str);
                    }
                }
                finally
                {
                    // Commit runs in finally, so rows inserted before an exception are still
                    // committed, and the method returns true in every case.
                    db.Commit();
                    Close(db);
                    var diff = DateTime.Now.Subtract(dtBegin);
                    if (diff.TotalMilliseconds > logPerfDuration)
                    {
                        LogUtil.LogPerf($"DBHelper ExecuteScalar SQL={sql}, cost={diff.TotalMilliseconds}ms");
                    }
                }
                return true;
            }
        }

        //处理SQLite 基础错误
        // sqlite3_open：unable to open database file
        // database disk image is malformed
        // attempt to write a readonly database
        private void ProcessSQLiteException(SQLiteException sep, string sql)
        {
            if (sep == null)
            {
                return;
            }

            // UNIQUE constraint failed:
            // UNIQUE約束に失敗しました:
            if (sep.Message.IndexOf("UNIQUE constraint failed:", StringComparison.OrdinalIgnoreCase) < 0)
            {
                // Unique-constraint messages are not logged here either, matching BatchInsert.
                LogUtil.LogError($"SQLite error, error={sep.Result}, error={sep.Message} sql={sql}");
            }
            // For these result codes (corruption, access, open, I/O, read-only or non-database
            // file) the static shared connection is closed and disposed through Close(); the
            // pooled connection in use is still returned by the caller's finally block.
            if ((sep.Result == SQLite3.Result.Corrupt || sep.Result == SQLite3.Result.AccessDenied || sep.Result == SQLite3.Result.CannotOpen || sep.Result == SQLite3.Result.IOError || sep.Result == SQLite3.Result.ReadOnly || sep.Result == SQLite3.Result.NonDBFile))
            {
                LogUtil.LogError($"SQLite error, error={sep.Result}, current connect has been closed, it will check db.");
                Close();
            }
        }

        //special char filter
        public static string FilterInvalidSqlChars(string str)
        {
            // Null and empty strings come back unchanged.
            if (str == null || str == "")
            {
                return str;
            }

            // Doubles each single quote, SQLite's escape inside a quoted literal; for example it's
            // becomes it''s.
            string[] sChars = new string[1];
            sChars[0] = "'";
            for (int i = 0; i < 1; i++)
            {
                str = str.Replace(sChars[i] + "", "''");
            }

            return str;
        }

        /// <summary>
        /// Replaces every occurrence of any non-empty key in data with that key's value as a quoted
        /// SQL literal.
        /// </summary>
        private static string SubstituteValues(string sql, IDictionary<string, object> data)
        {
            // Longer keys come first in the alternation so that, with keys @n and @name, the text
            // @name is matched whole rather than as @n followed by ame.
            var keys = data.Keys.Where(k => !string.IsNullOrEmpty(k)).OrderByDescending(k => k.Length).Select(k => Regex.Escape(k)).ToList();
            if (keys.Count == 0)
            {
                return sql;
            }
            // A null value becomes an empty string and is written as '', never as null. For
            // example {"@id": 5, "@who": "O'Brien"} turns "@id, @who" into "'5', 'O''Brien'".
            return Regex.Replace(sql, string.Join("|", keys), m => ToSqlStrValue(data[m.Value]?.ToString() ?? ""));
        }

        /// <summary>
        /// Returns the unquoted word null for a null input, otherwise the escaped text wrapped in
        /// single quotes.
        /// </summary>
        public static string ToSqlStrValue(string strValue)
        {
            //Sqlite 转义符使用 ''
            if (strValue == null)
            {
                return "null";
            }
            return "'" + DBHelper.FilterInvalidSqlChars(strValue) + "'";
        }

        /// <summary>
        /// Wraps the date text from StringUtil in quotes; a null date string becomes ''.
        /// </summary>
        public static string ToSqlDateValue(DateTime dt)
        {
            var s = StringUtil.DateToStringUSFormat(dt)??"";
            string rst = "'" + s + "'";

            return rst;
        }

        /// <summary>
        /// Returns true when the check did not produce an "ok" cell (including when it throws), and
        /// false for a null connection or a passing check.
        /// </summary>
        public bool IsDBFileDamaged(SQLiteConnection DbConn)
        {
            if (DbConn == null)
            {
                return false;
            }
            LogUtil.LogInfo($"Start checking database files.");
            string sql = "PRAGMA quick_check;";
            // Starts as damaged so that any exception leaves the result as true.
            bool error = true;
            try
            {
                Dictionary<int, List<object>> dict = null;
                lock (dbLock)
                {
                    BaseSQLiteCommand cmd = new BaseSQLiteCommand(DbConn);
                    cmd.CommandText = sql;
                    dict = cmd.ExecuteQuery();
                }
                if (dict != null)
                {
                    if (dict != null)
                    {
                        foreach (var item in dict)
                        {
                            var values = item.Value;
                            if (values != null)
                            {
                                foreach (var str in values)
                                {
                                    // Any cell matching "ok" case-insensitively clears the flag;
                                    // the break exits only the inner loop.
                                    if (string.Compare(str.ToString(), "ok", true) == 0)
                                    {
                                        error = false;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }

            }
            catch (SQLiteException sep)
            {
                LogUtil.LogError($"SQLite error, error={sep.Result}, error={sep.Message} sql={sql}");
            }
            catch (Exception ex)
            {
                var str = ex.Message + " " + ex.StackTrace;
                LogUtil.LogError(str);
            }
            LogUtil.LogInfo($"Finish checking database files.");
            return error;
        }
    }

    /// <summary>
    /// DBHelper 实例池
    /// </summary>
    public class DBHelperPool
    {
        /// <summary>
        /// Enqueue stops adding instances once the queue holds this many.
        /// </summary>
        static int maxPoolSize = 5;
        public static ConcurrentQueue<DBHelper> connQueue = new ConcurrentQueue<DBHelper>();

        /// <summary>
        /// When the queue is empty, a new DBHelper is created and also put into the queue, so the
        /// returned instance stays in the queue as well as going to the caller.
        /// </summary>
        public static DBHelper GetInstace()
        {
            DBHelper dbRst = null;
            if (!connQueue.TryDequeue(out dbRst))
            {
                dbRst = new DBHelper();
                connQueue.Enqueue(dbRst);
            }
            return dbRst;
        }

        /// <summary>
        /// The count check and the enqueue are separate steps, so concurrent callers can briefly
        /// take the queue past maxPoolSize.
        /// </summary>
        public static void Enqueue(DBHelper dbHelper)
        {
            if (connQueue.Count < maxPoolSize)
            {
                connQueue.Enqueue(dbHelper);
                return;
            }
            // A helper that is not kept calls the parameterless Close, which acts on the static
            // connection shared by all instances rather than on this helper's pool.
            dbHelper.Close();
        }

        public DBHelperPool()
        {
        }
    }
}
