/*
 * Supplies a per-type result map for table creation and a SQLite connection that carries its own
 * mutex. Callers take the mutex with using (conn.Lock()) around work on the connection, and it is
 * released when the returned object is disposed.
 */
using TALRORO;
using TALRORO.Common;
using TALRORO.Common.Util;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using WebDAV.SQLiteClient;
using static SQLite.SQLite3;
#region --- NuGet: https://www.nuget.org/packages/sqlite-net-pcl/

using SQLite;

#endregion


namespace WebDAV.SQLiteClient
{
    public class CreateTablesResult
    {

        public Dictionary<Type, int> Results { get; private set; }

        internal CreateTablesResult()
        {
            this.Results = new Dictionary<Type, int>();
        }
    }


    class SQLiteConnectionWithLock : SQLiteConnection
    {

        /// <summary>
        /// One lock object per connection, so different connections never block each other.
        /// </summary>
        private readonly object _lockPoint = new object();

        public SQLiteConnectionWithLock(SQLiteConnectionString connectionString)
            : base(connectionString.DatabasePath, connectionString.StoreDateTimeAsTicks)
        {

        }
        public IDisposable Lock()
        {
            return new LockWrapper(_lockPoint);
        }

        private class LockWrapper : IDisposable
        {
            private object _lockPoint;

            public LockWrapper(object lockPoint)
            {
                _lockPoint = lockPoint;
                // Monitor is re-entrant, so a thread that already holds the lock may call Lock
                // again. Dispose must run on the thread that entered, or Monitor.Exit throws
                // SynchronizationLockException.
                Monitor.Enter(_lockPoint);
            }

            public void Dispose()
            {
                Monitor.Exit(_lockPoint);
            }
        }
    }
}
