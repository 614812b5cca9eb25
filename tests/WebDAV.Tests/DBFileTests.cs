/*
 * Covers two properties of the SQLite layer. IsDBFileDamaged must flag a file of plain text but
 * not a real database that another connection still holds open. DBHelper's statement methods must
 * release their connection when a statement fails or finds no row; this is measured on Linux by
 * counting this process's open file descriptors that point at the program's database file.
 */
using System.Collections.Generic;
using System.IO;
using DriveSqliteClient;
using SQLite;
using WebDAV.SQLiteClient;
using Xunit;

namespace WebDAV.Tests
{
    public class DBFileTests
    {
        [Fact]
        public void Damaged_file_is_found_and_a_healthy_one_is_not()
        {
            string folder = TestRoot.NewFolder();
            string damaged = Path.Combine(folder, "damaged.sqlite");
            File.WriteAllText(damaged, "this is not a database file, it was damaged");
            SQLiteConnection conn = new SQLiteConnection(damaged, false);
            Assert.True(SQLiteConn.IsDBFileDamaged(conn));
            conn.Close();

            string healthy = Path.Combine(folder, "healthy.sqlite");
            SQLiteConnection writer = new SQLiteConnection(healthy, false);
            BaseSQLiteCommand cmd = new BaseSQLiteCommand(writer);
            cmd.CommandText = "create table t(a); insert into t values(1);";
            Assert.Equal(1, cmd.ExecuteNonQuery());
            // The reader opens while the writer is still open, so a file that is in use must not
            // count as damaged.
            SQLiteConnection reader = new SQLiteConnection(healthy, false);
            Assert.False(SQLiteConn.IsDBFileDamaged(reader));
            writer.Close();
            reader.Close();
        }

        /// <summary>
        /// How many times this process has the program's DB file open: once for each open connection.
        /// </summary>
        private static int OpenConnections()
        {
            // Each entry of /proc/self/fd is a symlink to an open file. LinkTarget is null for an
            // entry that is not a link, and "== true" turns that null into false.
            int count = 0;
            foreach (string fd in Directory.GetFiles("/proc/self/fd"))
            {
                try
                {
                    if (new FileInfo(fd).LinkTarget?.EndsWith(DBHelper.GetDbFileName()) == true)
                    {
                        count++;
                    }
                }
                catch (IOException)
                {
                    // the listing's own handle, closed by now
                }
            }
            return count;
        }

        [Fact]
        public void A_statement_that_fails_or_finds_no_row_gives_its_connection_back()
        {
            TestRoot.Use();
            DBHelper db = new DBHelper();
            db.ExecuteSQL("create table if not exists Words (w primary key); insert or ignore into Words values ('a')");
            // The baseline is taken after the table exists, so later counts measure only the
            // statements in the loop.
            int open = OpenConnections();
            for (int i = 0; i < 10; i++)
            {
                // Inserting 'a' again breaks the primary key, and both forms of insert must return
                // -1.
                Assert.Equal(-1, db.ExecuteSQL("insert into Words values ('a')"));
                Assert.Equal(-1, db.ExecuteSQLWithParameters("insert into Words values (@w)", new Dictionary<string, object> { { "@w", "a" } }));
                Assert.Null(db.ExecuteScalar("select w from Words where w = 'b'"));
            }
            // The loop runs 30 statements, so a leak in any one kind would leave at least 10 more
            // descriptors than the baseline.
            Assert.Equal(open, OpenConnections());
        }
    }
}
