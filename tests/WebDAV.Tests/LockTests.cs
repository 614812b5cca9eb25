/*
 * Checks how the shell reads lock state from the lock database. ShellReads opens the database,
 * reads the lock tuple for a local path and closes it each time. The first test writes a lock the
 * way the service does, then switches the signed-in user to show that the same row reads as the
 * owner's lock or as another user's. The second test shows that a missing database and a damaged
 * one both read as defaultType, and that only Item5 tells them apart.
 */
using System;
using System.IO;
using TALRORO.Common.Util;
using WebDAV.SQLiteClient;
using Xunit;
using LockType = WebDAV.SQLiteClient.LockCloudFileDB.ENUM_LOCK_TYPE;

namespace WebDAV.Tests
{
    public class LockTests
    {
        private static Tuple<LockType, string, string, string, bool, bool> ShellReads(string localPath)
        {
            // As the overlays and the context menu do it.
            LockCloudFileDB db = new LockCloudFileDB();
            db.OpenDB();
            var info = db.GetLockInfo(localPath);
            db.CloseDB();
            return info;
        }

        [Fact]
        public void Lock_written_by_the_service_is_the_owners_for_its_user_and_another_users_for_the_rest()
        {
            TestRoot.Use();
            // Drive X maps to the cloud root for customer 42, so the local file resolves to
            // "\report.docx", the server path of the row below.
            TestRoot.MapDriveX(42, "\\");
            string local = TestRoot.LocalFileOnX("report.docx");
            LockCloudFileDBHelper.Instance.Insert(new LockFileInfo
            {
                ServerPath = "\\report.docx", LockOwner = "alice", LockBy = "alice", CusID = 42,
                LockTime = DateTime.Now, ExpirationTime = DateTime.Now.AddHours(1), ParentPath = "\\"
            });

            TestRoot.SignIn("alice", 42);
            // The signed-in user matches the row's LockBy, so the row reads as the owner's lock.
            Assert.Equal(LockType.lockOwner, ShellReads(local).Item1);

            TestRoot.SignIn("bob", 42);
            var info = ShellReads(local);
            Assert.Equal(LockType.lockByOther, info.Item1);
            // For any other signed-in user, Item3 carries the name on the lock row.
            Assert.Equal("alice", info.Item3);
            Assert.True(info.Item5);

            LockCloudFileDBHelper.Instance.DeletePath("\\report.docx", 42);
            // Once the row is deleted the file reads as unlocked.
            Assert.Equal(LockType.defaultType, ShellReads(local).Item1);
        }

        [Fact]
        public void Missing_lock_db_reads_as_unlocked_and_a_damaged_one_as_unknown()
        {
            // A new empty folder as cache root means no lock database exists yet.
            WebDAVCacheDir.SetCacheRootPath(TestRoot.NewFolder());
            try
            {
                TestRoot.SignIn("alice", 42);
                TestRoot.MapDriveX(42, "\\");
                string local = TestRoot.LocalFileOnX("plan.txt");

                var info = ShellReads(local);
                Assert.Equal(LockType.defaultType, info.Item1);
                // With no database file, Item5 stays true.
                Assert.True(info.Item5);

                string dbFile = UtilitySQLiteCommands.GetShellDBFilePath("TALROROShellExtension.sqlite");
                // Overwriting the shell database with text makes it unreadable as SQLite. Item5
                // then becomes false, which is all that separates this case from the missing one.
                File.WriteAllText(dbFile, "this is not a database file, it was damaged");
                info = ShellReads(local);
                Assert.Equal(LockType.defaultType, info.Item1);
                Assert.False(info.Item5);
            }
            finally
            {
                TestRoot.Use();
            }
        }
    }
}
