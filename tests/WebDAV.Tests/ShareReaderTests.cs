/*
 * Checks that the share reader maps a drive-X short name of the form prefix~ROWID.EXT back to its
 * long server path, and answers share questions from the cached metadata row. The test signs in
 * customer 43, maps X: to the cloud root and stores one item with ShareID 5. It then reads the
 * item's RowId back and builds the short name from it. Signing in with an empty user afterwards
 * must make the reader report no login.
 */
using TALRORO.WindowsPhoneDataEntities.MOD;
using WebDAV.SQLiteClient;
using Xunit;

namespace WebDAV.Tests
{
    public class ShareReaderTests
    {
        [Fact]
        public void Share_answers_come_from_the_cached_row_also_under_a_rowid_short_name()
        {
            TestRoot.Use();
            TestRoot.SignIn("alice", 43);
            TestRoot.MapDriveX(43, "\\");
            DBObjItem db = new DBObjItem(43);
            ObjItemBase item = MetadataTests.Item(43, "\\Quarterly report.xlsx", 1);
            item.ShareID = 5;
            db.AddDBObjItem(item, null);
            ObjItemBase stored = null;
            db.SearchByPath("\\Quarterly report.xlsx", r => stored = r.ObjValue);

            // The drive shows the long name as prefix~ROWID.EXT (ROWID in base 36).
            string rowid36 = ToBase36(stored.RowId);
            // The prefix is cut so that prefix and base-36 ROWID fill eight characters. For RowId
            // 1 the prefix is Quarte and the name Quarte~1.XLS. A ROWID of more than seven base-36
            // digits would make the length negative, and Substring would throw.
            string shortName = "Quarterly".Substring(0, 7 - rowid36.Length) + "~" + rowid36 + ".XLS";
            string local = TestRoot.LocalFileOnX(shortName);
            ShareDBFileReader reader = DBShareFileReaderHelper.InstanceShareFileReader;
            Assert.True(reader.IsUserLoggedIn());
            Assert.True(reader.IsDos83Path(local));
            Assert.Equal("\\Quarterly report.xlsx", reader.ResolveRowIdShortServerPath("\\" + shortName, 43));

            var share = reader.CanShareInStorageAndSharePath(local, false);
            Assert.Equal((true, true, 7d, item.ObjID, false, false), (share.Item1, share.Item2, share.Item3, share.Item4, share.Item5, share.Item6));

            TestRoot.SignIn("", 0);
            Assert.False(reader.IsUserLoggedIn());
        }

        /// <summary>
        /// Digits are prepended from the least significant up: 37 gives 37 % 36 = 1, then 1 % 36 =
        /// 1, so "11". A value of zero or less skips the loop and returns an empty string.
        /// </summary>
        private static string ToBase36(long value)
        {
            string digits = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            string s = "";
            for (; value > 0; value /= 36)
            {
                s = digits[(int)(value % 36)] + s;
            }
            return s;
        }
    }
}
