/*
 * Holds the lock record for one cloud file and hands out two lazily built, process-wide
 * LockCloudFileDB objects. Instance opens its object and runs CreateTable on it. InstanceReader
 * opens a separate object and never calls CreateTable. Each accessor uses double-checked locking
 * on its own sync object, so each object is built at most once.
 */
using System;
using SQLite;
using TALRORO.Common.Util;  

namespace WebDAV.SQLiteClient
{
    public class LockFileInfo
    {
        private string lockOwner;
        private string lockBy;
        private string serverPath;
        private DateTime lockTime;
        private DateTime expirationTime;

        public string LockOwner
        {
            get { return lockOwner; }
            set { this.lockOwner = value; }
        }

        public string LockBy
        {
            get { return lockBy; }
            set { this.lockBy = value; }
        }
        public string ServerPath
        {
            get { return serverPath; }
            set { this.serverPath = value; }
        }
        public DateTime LockTime
        {
            get { return lockTime; }
            set { this.lockTime = value; }
        }

        public DateTime ExpirationTime
        {
            get { return expirationTime; }
            set { this.expirationTime = value; }
        }

        public long ParentID { get; set; }

        public long CusID { get; set; }
        public int LockType { get; set; }

        public string OpenId { get; set; }

        public string ParentPath { get; set; }
        /// <summary>
        /// A new record starts with CusID 0, LockType 1, and empty rather than null OpenId and
        /// ParentPath. The other strings stay null and both times stay DateTime.MinValue until set.
        /// </summary>
        public LockFileInfo()
        { 
            this.CusID = 0;  
            this.LockType = 1;   
            this.OpenId = string.Empty; 
            this.ParentPath = string.Empty;
        } 
        /// <summary>
        /// Each string field is passed through ConvertSqlStatementToStrValue and the result is
        /// stored back in place, so a second call converts the values again. OpenId and ParentPath
        /// are turned from null into empty first; ServerPath, LockBy and LockOwner are passed as
        /// they are, null included.
        /// </summary>
        public void ConvertSqlStatementToStr()
        {
            this.ServerPath = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(this.ServerPath);
            this.LockBy = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(this.LockBy);
            this.LockOwner = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(this.LockOwner);
            this.OpenId = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(this.OpenId ?? string.Empty);
            this.ParentPath = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(this.ParentPath ?? string.Empty);
        }
    }


    public class LockCloudFileDBHelper
    {
        /// <summary>
        /// volatile so a thread that takes the outer null check without locking reads the latest
        /// published reference.
        /// </summary>
        private static volatile LockCloudFileDB lockCloudFileDB;
        private static object syncLockCloudFileDB = new object();


        private LockCloudFileDBHelper() { }

        public static LockCloudFileDB Instance
        {
            get
            {
                if (lockCloudFileDB == null)
                {
                    lock (syncLockCloudFileDB)
                    {
                        // Checked again inside the lock because another thread may have built the
                        // object while this one waited; without it OpenDB and CreateTable could
                        // run on two objects.
                        if (lockCloudFileDB == null)
                        {
                            LockCloudFileDB db = new LockCloudFileDB();
                            db.OpenDB();
                            db.CreateTable();
                            lockCloudFileDB = db;
                        }
                    }
                }
                return lockCloudFileDB;
            }
        }

    }


    public class LockCloudFileDBReaderHelper
    {
        private static volatile LockCloudFileDB lockCloudFileDBReader;
        private static object syncLockCloudFileDBReader = new object();


        private LockCloudFileDBReaderHelper() { }

        public static LockCloudFileDB InstanceReader
        {
            get
            {
                if (lockCloudFileDBReader == null)
                {
                    lock (syncLockCloudFileDBReader)
                    {
                        if (lockCloudFileDBReader == null)
                        {
                            // This is a different LockCloudFileDB from the one Instance returns;
                            // only OpenDB is called on it.
                            LockCloudFileDB reader = new LockCloudFileDB();
                            reader.OpenDB();
                            lockCloudFileDBReader = reader;
                        }
                    }
                }
                return lockCloudFileDBReader;
            }
        }

    }
}
