/*
 * Checks the per-customer metadata cache (DBObjItem), the folder-listing parser and the upload
 * queue table. Item builds a row whose ParentID is the stable hash of the parent path in
 * lowercase, the same formula used by lookups by parent ID. Children, ChildrenByParentID and Find
 * turn the callback APIs into return values, so they depend on the callbacks running before the
 * call returns. Listing fills the parser's result map as a server reply would, then runs the
 * conversion to items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TALRORO.APILibrary.API;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;
using WebDAV.SQLiteClient;
using Xunit;

namespace WebDAV.Tests
{
    public class MetadataTests
    {
        /// <summary>
        /// Static and pre-incremented, so IDs keep rising across every test in this class, starting
        /// at 1001.
        /// </summary>
        private static long nextObjID = 1000;

        internal static ObjItemBase Item(long custID, string path, int objType)
        {
            return new ObjItemBase
            {
                ObjPath = path, ObjName = FileSystemUtil.GetFileNameFromPath(path), ObjType = objType,
                ObjID = ++nextObjID, ParentID = FileSystemUtil.GetParnetFolderPath(path).ToLower().GetStableHashCode(),
                Uid = custID, CreatorID = custID, Permission = 7, RefTime = new DateTime(1970, 1, 1),
                CreateTime = new DateTime(2026, 1, 2, 3, 4, 5), ModifyTime = new DateTime(2026, 1, 2, 3, 4, 5)
            };
        }

        private static List<string> Children(DBObjItem db, string folder)
        {
            List<string> paths = null;
            db.GetObjItemsByParentPath(folder, r => paths = r.ObjValue.Select(i => i.ObjPath).ToList(), 0);
            return paths;
        }

        private static List<string> ChildrenByParentID(DBObjItem db, string folder)
        {
            List<string> paths = null;
            db.GetObjItemsByParentId(folder.ToLower().GetStableHashCode(), r => paths = r.ObjValue.Select(i => i.ObjPath).ToList());
            return paths;
        }

        private static ObjItemBase Find(DBObjItem db, string path)
        {
            ObjItemBase item = null;
            db.SearchByPath(path, r => item = r.ObjValue);
            return item;
        }

        [Fact]
        public void Metadata_rows_are_added_merged_searched_moved_and_deleted()
        {
            TestRoot.Use();
            DBObjItem db = new DBObjItem(7);
            db.AddDBObjItems(new List<ObjItemBase> { Item(7, "\\docs", 0), Item(7, "\\docs\\old.txt", 1), Item(7, "\\docs\\x.part", 1) }, true, null);
            // Only old.txt is listed even though x.part was also added, so the ".part" row is not
            // among the folder's children.
            Assert.Equal(new[] { "\\docs\\old.txt" }, Children(db, "\\docs"));

            // The cloud listing of \docs: old.txt is gone, new.txt is new.
            db.MergeObjItems(new List<ObjItemBase> { Item(7, "\\docs", 0), Item(7, "\\docs\\new.txt", 1) }, "\\");
            Assert.Equal(new[] { "\\docs\\new.txt" }, Children(db, "\\docs"));

            List<ObjItemBase> found = null;
            db.GetObjItmesByConditions("\\docs", "new*", -1, -1, null, null, r => found = r.ObjValue);
            // The pattern "new*" must match exactly one row, new.txt.
            Assert.Equal("new.txt", Assert.Single(found).ObjName);

            db.UpdatePathByPath("\\docs", "\\papers", r => Assert.True(r.Result));
            // Renaming the folder also rewrites its children's paths.
            Assert.Equal(new[] { "\\papers\\new.txt" }, Children(db, "\\papers"));
            Assert.NotNull(Find(db, "\\papers"));

            db.DeleteByPath("\\papers\\new.txt", r => Assert.True(r.Result));
            Assert.Empty(Children(db, "\\papers"));
            // A DBObjItem for customer 8 sees none of customer 7's rows.
            Assert.Empty(Children(new DBObjItem(8), "\\docs"));
        }

        [Fact]
        public void Renaming_a_folder_moves_its_own_rows_and_no_sibling_that_starts_with_its_name()
        {
            TestRoot.Use();
            DBObjItem db = new DBObjItem(11);
            db.AddDBObjItems(new List<ObjItemBase> { Item(11, "\\docs", 0), Item(11, "\\docs\\docs.txt", 1), Item(11, "\\docsold", 0), Item(11, "\\docsold\\a.txt", 1) }, false, null);
            ObjItemBase renamed = Item(11, "\\docs", 0);
            renamed.ObjName = "papers";
            db.UpdateParentPath(renamed);
            Assert.Equal(new[] { "\\papers\\docs.txt" }, Children(db, "\\papers"));
            // "\docsold" begins with "\docs" but must keep its row, so the rename may move only
            // paths that continue after the folder name with a separator.
            Assert.Equal(new[] { "\\docsold\\a.txt" }, Children(db, "\\docsold"));
        }

        [Fact]
        public void A_moved_folder_and_the_rows_under_it_are_found_by_their_new_parent_id()
        {
            TestRoot.Use();
            DBObjItem db = new DBObjItem(12);
            db.AddDBObjItems(new List<ObjItemBase> { Item(12, "\\in", 0), Item(12, "\\in\\docs", 0), Item(12, "\\in\\docs\\a.txt", 1), Item(12, "\\out", 0) }, false, null);
            db.UpdatePathByPath("\\in\\docs", "\\out\\papers", r => Assert.True(r.Result));
            // After the move, the folder's ParentID is the hash of "\out", and its child's
            // ParentID is the hash of "\out\papers".
            Assert.Equal(new[] { "\\out\\papers" }, ChildrenByParentID(db, "\\out"));
            Assert.Equal(new[] { "\\out\\papers\\a.txt" }, ChildrenByParentID(db, "\\out\\papers"));
        }

        /// <summary>
        /// TALRORO's folder listing, given the server's answer as its HTTP call fills it in.
        /// </summary>
        private class Listing : APIGetFileFolderList
        {
            /// <summary>
            /// Parse uses the key pattern of the reply: record 0 has no suffix and record i has
            /// "_i". RETURN_OBJNAME_NUM is the count minus one. For Parse("\Reports",
            /// "\Reports\a.txt") this sets NUM to "1", RETURN_OBJPATH to "\Reports" and
            /// RETURN_OBJPATH_1 to "\Reports\a.txt". The numeric fields get 100 and 101, the first
            /// record is a folder (type 0) and the rest are files.
            /// </summary>
            public Listing(string folder) : base(folder, 0, false, 0, 3000, DateTime.MinValue, true) { }

            public List<ObjItemBase> Parse(params string[] paths)
            {
                mapResults["RETURN_OBJNAME_NUM"] = (paths.Length - 1).ToString();
                for (int i = 0; i < paths.Length; i++)
                {
                    string post = i == 0 ? "" : "_" + i;
                    foreach (string key in new[] { "OBJID", "SUBFILESCOUNT", "SUBFOLDERSCOUNT", "MODIFYTIME", "SHAREID", "PERMISSIONID", "MD5CODE", "CREATEID", "CREATETIME" })
                    {
                        mapResults["RETURN_" + key + post] = (100 + i).ToString();
                    }
                    mapResults["RETURN_OBJPATH" + post] = paths[i];
                    mapResults["RETURN_OBJNAME" + post] = FileSystemUtil.GetFileNameFromPath(paths[i]);
                    mapResults["RETURN_OBJTYPE" + post] = i == 0 ? "0" : "1";
                    mapResults["RETURN_OBJSIZE" + post] = "5";
                }
                FuncResult<List<ObjItemBase>> result = new FuncResult<List<ObjItemBase>>();
                GetValueFromServer(result);
                return result.ObjValue;
            }
        }

        [Fact]
        public void Listed_items_merge_under_a_mixed_case_folder_with_an_id_that_outlives_the_process()
        {
            TestRoot.Use();
            // The singleton's customer is set to the same ID as the DBObjItem below.
            TALRORO.Common.WellaNoSystem.Instance.Customer = new Customers { CustomerID = 10 };
            DBObjItem db = new DBObjItem(10);
            // The listed folder has a mixed-case path, and its child must end up under the
            // ParentID checked next.
            db.MergeObjItems(new Listing("\\Reports").Parse("\\Reports", "\\Reports\\a.txt"), "\\");

            // The stable hash of "\reports": the ParentID that an earlier run of the program stored.
            List<ObjItemBase> children = null;
            db.GetObjItemsByParentId(-1162785051, r => children = r.ObjValue);
            Assert.Equal("\\Reports\\a.txt", Assert.Single(children).ObjPath);
        }

        [Fact]
        public void Queue_rows_are_added_read_updated_and_deleted()
        {
            TestRoot.Use();
            TALRORO.Common.WellaNoSystem.Instance.Customer = new Customers { CustomerID = 9 };
            DBQueueItem queue = new DBQueueItem();
            DateTime created = new DateTime(2026, 3, 4, 5, 6, 7);
            // PathID 1001 is the key that the read, update and delete calls below use.
            QueueItem item = new QueueItem { Command = "PUT", CloudPath = "\\a.txt", LocalPath = "/tmp/a.txt", Size = 5, CurrentUserID = 9, PathID = 1001, ObjType = 1, CreateTime = created, ModifyTime = created };
            queue.AddDBObjItem(item, r => Assert.True(r.Result));

            QueueItem read = null;
            queue.GetObjItemsByPathtId(1001, r => read = r.ObjValue);
            Assert.Equal("\\a.txt", read.CloudPath);
            // CreateTime must come back exactly as stored.
            Assert.Equal(created, read.CreateTime);

            item.Status = 2;
            queue.UpdateObjItemById(1001, item, null);
            // After the update, the table still holds a single row, and its Status is 2.
            Assert.Equal(2, Assert.Single(queue.GetAllObjItems().ObjValue).Status);

            queue.DeleteByPathid(1001, r => Assert.True(r.Result));
            Assert.Empty(queue.GetAllObjItems().ObjValue);

            // The table and its three indexes are created by one command.
            object indexes = new DBHelper().ExecuteScalar("select count(*) from sqlite_master where type='index' and tbl_name='TALRORO_ActionQueue'");
            // SQLite returns count(*) as a 64-bit integer, so the expected value must be 3L; a
            // boxed int 3 would not equal it.
            Assert.Equal(3L, indexes);
        }
    }
}
