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
            SQLiteConnection reader = new SQLiteConnection(healthy, false);
            Assert.False(SQLiteConn.IsDBFileDamaged(reader));
            writer.Close();
            reader.Close();
        }
    }
}
