/*
 * Prepares and hands out connections to one SQLite file. The first constructor call does the
 * startup work under a process-wide lock: it clears a read-only flag, runs an integrity check,
 * replaces a damaged file, applies speed settings, compacts a file over 10 MB and deletes
 * older-version files in the same folder. Later constructors skip all of this because the flag is
 * static. Callers take connections with GetConn and return them with ReleaseConn, which share one
 * queue of at most four idle connections; CloseIdleConns empties that queue.
 */
using TALRORO.Common.Util;
using SQLite;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using WebDAV.SQLiteClient;

namespace DriveSqliteClient
{
    internal class SQLiteConn
    {
        /// <summary>
        /// Path GetConn uses for new connections; it belongs to each instance, while the pool and
        /// the setup flag are shared by all instances.
        /// </summary>
        private string _dbFileName = "";
        /// <summary>
        /// Set once the startup work has run for any file name; after that, InitSQLiteDB returns at
        /// once, even for a different path.
        /// </summary>
        static bool _initialized = false;
        /// <summary>
        /// Upper bound on idle pooled connections; ReleaseConn closes any extra connection instead
        /// of queuing it.
        /// </summary>
        static int MaxConnCount = 4;

        /// <summary>
        /// Static, so every instance draws from and returns to this one queue.
        /// </summary>
        static ConcurrentQueue<SQLiteConnection> ConnPool = new ConcurrentQueue<SQLiteConnection>();
        /// <summary>
        /// Run on every new connection: the journal is kept in memory, the page cache is sized in
        /// KiB because the value is negative (100000 KiB, about 100 MB), and writes do not wait for
        /// disk sync.
        /// </summary>
        private static readonly string[] ConnPragmas =
        {
            "PRAGMA journal_mode=memory",
            "PRAGMA cache_size=-100000",
            "PRAGMA SYNCHRONOUS=OFF ",
        };

        public SQLiteConn(string dbFileName)
        {
            _dbFileName = dbFileName;
            // Runs the one-time startup work before any connection can be handed out.
            InitSQLiteDB(_dbFileName);
        }

        /// <summary>
        /// 创建SQlite文件
        /// </summary>
        static void InitSQLiteDB(string _dbName)
        {
            // Quick check without the lock; the second check inside the lock stops two threads
            // that both passed here from running setup twice.
            if (_initialized)
            {
                return;
            }
            lock (DBHelper.dbLock)
            {
                if (_initialized)
                {
                    return;
                }
                // Set before the work runs, so if a step below throws, later calls will not try it
                // again.
                _initialized = true;
                SQLiteConnection dbconn = null;
                var fileInfo = new FileInfo(_dbName);
                // Files larger than 10 * 1024 * 1024 = 10,485,760 bytes are compacted with VACUUM
                // further down.
                int maxVacummSize = 10 * 1024 * 1024;
                if (fileInfo.Exists)
                {
                    var starT = DateTime.Now;
                    // Retries clearing the read-only flag, sleeping one second after each failure,
                    // and gives up after about ten seconds; the file is then opened anyway.
                    while (true)
                    {
                        // Read again on each pass because a FileInfo caches the attributes from
                        // its first access.
                        fileInfo = new FileInfo(_dbName);
                        if (fileInfo.Attributes.HasFlag(FileAttributes.ReadOnly))
                        {
                            var attributes = fileInfo.Attributes & ~FileAttributes.ReadOnly;
                            try
                            {
                                System.IO.File.SetAttributes(_dbName, attributes);
                                break;
                            }
                            catch (Exception ex)
                            {
                                LogUtil.LogError(ex.Message + " " + ex.StackTrace + " db=" + _dbName);
                                Thread.Sleep(1000);
                            }
                            var endT = DateTime.Now;
                            var cost = endT.Subtract(starT);
                            if (cost.TotalSeconds > 10)
                            {
                                LogUtil.LogError("db=" + _dbName + $" is readonly, failed to unset Readonly, cost={cost.TotalSeconds}s");
                                break;
                            }
                        }
                        else
                        {
                            break;
                        }
                    }
                }
                try
                {
                    dbconn = new SQLiteConnection(_dbName, false);
                    // A damaged file is closed and deleted; if it still exists afterwards, the DMT
                    // folder under LocalApplicationData is emptied, recreated and a timestamped
                    // name is logged.
                    if (IsDBFileDamaged(dbconn))
                    {
                        if (dbconn != null)
                        {
                            dbconn.Close();
                        }
                        string newdbName = _dbName;
                        FileSystemUtil.DeleteFile(_dbName);
                        if (File.Exists(_dbName))
                        {
                            var localAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\DMT";
                            if (Directory.Exists(localAppDataPath))
                            {
                                var backUpfilenames = Directory.GetFiles(localAppDataPath);
                                foreach (var file in backUpfilenames)
                                {
                                    FileSystemUtil.DeleteFile(file);
                                }
                            }
                            // 粗暴的做法已经删除和备份，就不需要做备份判断
                            {
                                FileSystemUtil.CreateDirectoryRecursively(localAppDataPath);
                            }

                            newdbName = localAppDataPath + $"\\TALROROWebDAV{DateTime.Now.Ticks}.sqlite";
                            LogUtil.LogError("Failed to delete old DB file " + _dbName + ", will create a new temp DB at " + newdbName);
                        }
                        // Reopens the original path; when the delete succeeded, SQLite creates a
                        // new empty file there.
                        dbconn = new SQLiteConnection(_dbName, false);
                    }
                    // These settings cover only this setup connection; pooled connections get them
                    // again in ApplyConnPragmas.
                    foreach (var pragma in ConnPragmas)
                    {
                        var cmd = new BaseSQLiteCommand(dbconn);
                        cmd.CommandText = pragma;
                        cmd.ExecuteQuery();
                        cmd.Dispose();
                    }
                    var sqlVacumm = "VACUUM;";
                    // A failed size check or VACUUM is logged and does not stop setup.
                    try
                    {
                        var fileInfo2 = new FileInfo(_dbName);
                        if (fileInfo2.Exists)
                        {
                            LogUtil.LogInfo($"db file size={fileInfo2.Length}; maxVacummSize={maxVacummSize}");
                            // For example, a 12,000,000-byte file exceeds 10,485,760 and is
                            // vacuumed, while an 8,000,000-byte file only has its size logged.
                            if (fileInfo2.Length > maxVacummSize)
                            {
                                LogUtil.LogInfo("start VACUUMing");
                                var t1 = DateTime.Now;
                                var cmd2 = new BaseSQLiteCommand(dbconn);
                                cmd2.CommandText = sqlVacumm;
                                cmd2.ExecuteQuery();
                                cmd2.Dispose();
                                fileInfo2 = new FileInfo(_dbName);
                                LogUtil.LogInfo("end VACUUMing, new size=" + ((fileInfo2.Exists != true) ? "not exist" : fileInfo2.Length.ToString())
                                    + ", cost=" + DateTime.Now.Subtract(t1).TotalMilliseconds + "ms;");
                            }
                            else
                            {
                                LogUtil.LogInfo($"db file size={fileInfo2.Length}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogUtil.LogError(ex);
                    }
                }
                finally
                {
                    // Runs even when setup throws; Close and Dispose are each wrapped separately,
                    // so a failing Close still lets Dispose run.
                    if (dbconn != null)
                    {
                        try
                        {
                            dbconn.Close();
                        }
                        catch (Exception ex)
                        {
                            LogUtil.LogError(ex);
                        }
                        try
                        {
                            dbconn.Dispose();
                        }
                        catch (Exception ex)
                        {
                            LogUtil.LogError(ex);
                        }
                        dbconn = null;
                    }
                }
                // Deletes files of earlier schema versions next to the database: version 0 uses
                // the name without a suffix and version i uses v{i}, counting up to but not
                // including DBHelper.dbFileVersion. With version 3 this removes
                // TALROROWebDAV.sqlite, TALROROWebDAVv1.sqlite and TALROROWebDAVv2.sqlite.
                for (int i = 0; i < DBHelper.dbFileVersion; i++)
                {
                    var oldDbFileName = $"TALROROWebDAVv{i}.sqlite";
                    if (i == 0)
                    {
                        oldDbFileName = "TALROROWebDAV.sqlite";
                    }
                    var dbPath = Path.GetDirectoryName(_dbName);
                    var oldDbFile = Path.Combine(dbPath, oldDbFileName);
                    if (File.Exists(oldDbFile))
                    {
                        FileSystemUtil.DeleteFile(oldDbFile);
                    }
                }
            }

        }

        /// <summary>
        /// Returns true when no cell of the quick_check output equals "ok" (ignoring case), and
        /// also when the query throws, because the flag starts true; returns false for a null
        /// connection.
        /// </summary>
        public static bool IsDBFileDamaged(SQLiteConnection DbConn)
        {
            if (DbConn == null)
            {
                return false;
            }
            LogUtil.LogInfo("Start checking database files.");
            var sqlcheck = "PRAGMA quick_check;";
            var bDamaged = true;
            try
            {
                Dictionary<int, List<object>> result = null;
                // The lock is reentrant for the same thread, so calling this from InitSQLiteDB,
                // which already holds it, does not block.
                lock (DBHelper.dbLock)
                {
                    var cmd = new BaseSQLiteCommand(DbConn);
                    cmd.CommandText = sqlcheck;
                    result = cmd.ExecuteQuery();
                }
                if (result != null)
                {
                    foreach (var item in result)
                    {
                        var list = item.Value;
                        if (list != null)
                        {
                            foreach (var obj in list)
                            {
                                // Any cell equal to "ok" marks the file healthy; the break leaves
                                // only the inner loop.
                                if (string.Compare(obj.ToString(), "ok", true) == 0)
                                {
                                    bDamaged = false;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (SQLiteException sqlEx)
            {
                LogUtil.LogError($"SQLite error, error={sqlEx.Result}, error={sqlEx.Message} sql={sqlcheck}, stack={sqlEx.StackTrace}");
            }
            catch (Exception ex)
            {
                var err = ex.Message + " " + ex.StackTrace;
                LogUtil.LogError(err);
            }
            LogUtil.LogInfo("Finish checking database files.");
            return bDamaged;
        }


        /// <summary>
        /// Reuses an idle pooled connection when one is queued; otherwise it opens a new one on
        /// this instance's path and applies the settings. Callers return the connection through
        /// ReleaseConn.
        /// </summary>
        public SQLiteConnection GetConn()
        {
            if (!ConnPool.TryDequeue(out var conn))
            {
                conn = new SQLiteConnection(_dbFileName, false);
                ApplyConnPragmas(conn);
            }
            return conn;
        }

        static void ApplyConnPragmas(SQLiteConnection conn)
        {
            foreach (var pragma in ConnPragmas)
            {
                lock (DBHelper.dbLock)
                {
                    var cmd = new BaseSQLiteCommand(conn);

                    try
                    {
                        cmd.CommandText = pragma;
                        cmd.ExecuteQuery();
                    }
                    finally
                    {
                        cmd.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Null is ignored; when four or more idle connections are already queued, this one is
        /// closed instead of kept.
        /// </summary>
        public void ReleaseConn(SQLiteConnection conn)
        {
            if (conn == null)
            {
                return;
            }

            if (ConnPool.Count >= MaxConnCount)
            {
                conn.Close();
                return;
            }

            ConnPool.Enqueue(conn);
        }

        /// <summary>
        /// Drains the queue and closes each idle connection; a failed Close is logged and the loop
        /// goes on. Connections currently handed out are not touched.
        /// </summary>
        public void CloseIdleConns()
        {
            while (ConnPool.TryDequeue(out var conn))
            {
                try
                {
                    conn.Close();
                }
                catch (Exception ex)
                {
                    LogUtil.LogError(ex);
                }
            }
        }

    }
}
