/*
 * Raw SQL command on one SQLiteConnection (sqlite-net-pcl): every statement of CommandText runs in
 * turn. ExecuteQuery returns the rows of all statements keyed by their index from 0, each row its
 * cells in column order (NULL as null, INTEGER as long, REAL as double, TEXT as string, BLOB as
 * byte[]). ExecuteNonQuery returns the rows changed by all statements. Errors are thrown as
 * SQLiteException with the SQLite result code.
 */
using System;
using System.Collections.Generic;
using SQLite;
using SQLitePCL;

namespace WebDAV.SQLiteClient
{
    public class BaseSQLiteCommand : IDisposable
    {
        private SQLiteConnection _conn;

        public BaseSQLiteCommand(SQLiteConnection conn)
        {
            _conn = conn;
            CommandText = "";
        }

        public string CommandText { get; set; }

        public Dictionary<int, List<object>> ExecuteQuery()
        {
            Dictionary<int, List<object>> rows = new Dictionary<int, List<object>>();
            Execute(rows);
            return rows;
        }

        public int ExecuteNonQuery()
        {
            sqlite3 db = _conn.Handle;
            int before = raw.sqlite3_total_changes(db);
            Execute(null);
            return raw.sqlite3_total_changes(db) - before;
        }

        public int Sqlite3Threadsafe()
        {
            return raw.sqlite3_threadsafe();
        }

        private void Execute(Dictionary<int, List<object>> rows)
        {
            sqlite3 db = _conn.Handle;
            string remaining = CommandText ?? "";
            while (remaining.Trim().Length > 0)
            {
                sqlite3_stmt stmt;
                string tail;
                int rc = raw.sqlite3_prepare_v2(db, remaining, out stmt, out tail);
                if (rc != raw.SQLITE_OK)
                {
                    throw SQLiteException.New((SQLite3.Result)rc, raw.sqlite3_errmsg(db).utf8_to_string());
                }
                remaining = tail ?? "";
                if (stmt == null || stmt.IsInvalid)
                {
                    // Only a comment or white space was left.
                    continue;
                }
                using (stmt)
                {
                    while ((rc = raw.sqlite3_step(stmt)) == raw.SQLITE_ROW)
                    {
                        if (rows != null)
                        {
                            rows.Add(rows.Count, ReadRow(stmt));
                        }
                    }
                    if (rc != raw.SQLITE_DONE)
                    {
                        throw SQLiteException.New((SQLite3.Result)rc, raw.sqlite3_errmsg(db).utf8_to_string());
                    }
                }
            }
        }

        private static List<object> ReadRow(sqlite3_stmt stmt)
        {
            int count = raw.sqlite3_column_count(stmt);
            List<object> row = new List<object>(count);
            for (int i = 0; i < count; i++)
            {
                switch (raw.sqlite3_column_type(stmt, i))
                {
                    case raw.SQLITE_INTEGER:
                        row.Add(raw.sqlite3_column_int64(stmt, i));
                        break;
                    case raw.SQLITE_FLOAT:
                        row.Add(raw.sqlite3_column_double(stmt, i));
                        break;
                    case raw.SQLITE_TEXT:
                        row.Add(raw.sqlite3_column_text(stmt, i).utf8_to_string());
                        break;
                    case raw.SQLITE_BLOB:
                        row.Add(raw.sqlite3_column_blob(stmt, i).ToArray());
                        break;
                    default:
                        row.Add(null);
                        break;
                }
            }
            return row;
        }

        public void Dispose()
        {
            _conn = null;
        }
    }
}
