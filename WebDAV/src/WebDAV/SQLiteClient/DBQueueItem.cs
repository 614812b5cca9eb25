/*
 * Keeps a per-user queue of pending cloud and local file actions in one SQLite table, reached
 * through a DBHelper created by the constructor, which also builds the table on first use. Inserts
 * go through a single batch routine, and reads map result rows back into QueueItem objects by
 * column position. Every query, delete and update is limited to the current customer's CustomerID,
 * so a caller only ever sees the rows of the user signed in at call time. Most public methods
 * report through a FuncResult handed to an optional callback, while GetAllObjItems returns its
 * FuncResult directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.Common.Util;
using TALRORO.Common;
using System.Collections;
using TALRORO.WindowsPhoneDataEntities.DAO;
using TALRORO.WindowsPhoneDataEntities.EO;
using TALRORO.Common.Const;

namespace WebDAV.SQLiteClient
{
    public class DBQueueItem
    {
        private static string DATABASE_NAME = "TALRORO_ActionQueue";
        private static string DATABASE_CREATE = "create table if not exists " + DATABASE_NAME + " (Command nvarchar(20) null, CreateTime  nvarchar(20) null, ModifyTime  nvarchar(20) null, CloudPath nvarchar(1024) null, LocalPath nvarchar(1024) null, Size NUMERIC, CurrentUserID numeric, PathID numeric, Status integer, ObjType integer);";
        private static string DATABASE_INDEX1 = "CREATE INDEX If NOT EXISTS CLOUDPATH_INDEX ON " + DATABASE_NAME + "(CloudPath);";
        private static string DATABASE_INDEX2 = "CREATE INDEX If NOT EXISTS CLOUDPATHID_INDEX ON " + DATABASE_NAME + "(PathID);";
        private static string DATABASE_INDEX3 = "CREATE INDEX IF NOT EXISTS CurrentUserID_INDEX ON " + DATABASE_NAME + " (CurrentUserID)";

        /// <summary>
        /// Column order here is the order GetListByCommand reads by index, so a reordered or added
        /// column must be changed in both places.
        /// </summary>
        private static string QUERY_FIELD = "Command, CreateTime, ModifyTime, CloudPath, LocalPath, Size, CurrentUserID, PathID, Status, ObjType";

        private DBHelper dbHelper;

        public DBQueueItem()
        {
            dbHelper = new DBHelper();
            // The three indexes are created only in the same call as the table, so a table that
            // already exists without them does not get them here.
            if (!dbHelper.CheckTableExists(DATABASE_NAME))
            {
                dbHelper.ExecuteSQL(DATABASE_CREATE + DATABASE_INDEX1 +  DATABASE_INDEX2 + DATABASE_INDEX3);
            }
        }

        private bool InsertOneObjItem(QueueItem item)
        {
            return InsertOneObjItem(new List<QueueItem> { item });
        }

        /// <summary>
        /// Always returns true once BatchInsert comes back, so any failure reaches the callers only
        /// as an exception, which the public wrappers catch.
        /// </summary>
        private bool InsertOneObjItem(List<QueueItem> items)
        {
            var commandString = "INSERT INTO " + DATABASE_NAME + "(Command, CreateTime, ModifyTime,CloudPath, LocalPath, Size, CurrentUserID, PathID, Status, ObjType)" +
                            " VALUES (@Command, @CreateTime, @ModifyTime,@CloudPath, @LocalPath, @Size, @CurrentUserID, @PathID, @Status, @ObjType);";
            IDictionary<string, object> parameters = new Dictionary<string, object>();

            // These entries name every parameter and give placeholder values; the real values for
            // each row come from the callback passed to BatchInsert.
            parameters.Add("@Command", "");
            parameters.Add("@CreateTime", "");
            parameters.Add("@ModifyTime", "");
            parameters.Add("@CloudPath", "");
            parameters.Add("@LocalPath", "");
            parameters.Add("@Size", "");
            parameters.Add("@CurrentUserID", 0);
            parameters.Add("@PathID", 0);
            parameters.Add("@Status", "");
            parameters.Add("@ObjType", "0");

            int seq = 0;
            // The callback hands out one row per call and returns null when the list is used up;
            // for two items it yields item 0, item 1, then null, and an empty list yields null at
            // once.
            dbHelper.BatchInsert(commandString, parameters,() =>
            {
                if (seq >= items.Count)
                {
                    return null;
                }

                var item = items[seq++];

                var data = new Dictionary<string, object>();

                data["@Command"] = item.Command;
                data["@CreateTime"] = item.CreateTime;
                data["@ModifyTime"] = item.ModifyTime;
                data["@CloudPath"] = item.CloudPath;
                data["@LocalPath"] = item.LocalPath;
                data["@Size"] = item.Size;
                data["@CurrentUserID"] = item.CurrentUserID;
                data["@PathID"] = item.PathID;
                data["@Status"] = item.Status;
                data["@ObjType"] = item.ObjType;

                return data;

            });

            return true;
        }

        /// <summary>
        /// On success ObjValue is set to 1 for the one row written; on an exception it is 0 and
        /// Description holds the exception text.
        /// </summary>
        public void AddDBObjItem(QueueItem item, Action<FuncResult<int>> callback)
        {
            FuncResult<int> ret = new FuncResult<int>();
            try
            {
                ret.Result = this.InsertOneObjItem(item);
                ret.ObjValue = 1;
            }
            catch (Exception e)
            {
                ret.Result = false;
                ret.Description = e.ToString();
                ret.ObjValue = 0;

                LogUtil.LogError(e);
            }

            if (callback != null)
            {
                callback(ret);
            }
        }

        /// <summary>
        /// The whole list goes into one batch, and on success the same list instance is passed back
        /// as ObjValue.
        /// </summary>
        public void AddDBObjItems(List<QueueItem> list, Action<FuncResult<List<QueueItem>>> callback)
        {
            FuncResult<List<QueueItem>> ret = new FuncResult<List<QueueItem>>();
            try
            {

                this.InsertOneObjItem(list);

                ret.Result = true;
                ret.ObjValue = list;
               
            }
            catch (Exception e)
            {
                ret.Result = false;
                ret.Description = e.ToString();
                ret.ObjValue = null;

                LogUtil.LogError(e);
            }

            if (callback != null)
            {
                callback(ret);
            }
        }

        /// <summary>
        /// Removes every queued row with this PathID for the current customer, so several rows
        /// sharing a PathID all go at once.
        /// </summary>
        public void DeleteByPathid(long PId, Action<FuncResult<int>> callback)
        {
            FuncResult<int> ret = new FuncResult<int>();
            try
            {
                string sql = "Delete from " + DATABASE_NAME + " where PathID=" + PId + " and CurrentUserID=" + WellaNoSystem.Instance.Customer.CustomerID;

                int deletedNum = dbHelper.ExecuteSQL(sql);
                // Result is false when nothing matched, so a caller cannot tell a missing row from
                // an error except by Description, which is set only in the catch block.
                ret.Result = deletedNum > 0;
                ret.ObjValue = deletedNum;
            }
            catch (Exception e)
            {
                ret.Result = false;
                ret.Description = e.ToString();
                ret.ObjValue = 0;

                LogUtil.LogError(e);
            }

            if (callback != null)
            {
                callback(ret);
            }
        }

        /// <summary>
        /// Unlike the other public methods this runs synchronously and returns its result instead
        /// of calling back.
        /// </summary>
        public FuncResult<List<QueueItem>> GetAllObjItems()
        {
            FuncResult<List<QueueItem>> ret = new FuncResult<List<QueueItem>>();

            try
            {
                string commandString = "select " + QUERY_FIELD + " from " + DATABASE_NAME + " where CurrentUserID=" + WellaNoSystem.Instance.Customer.CustomerID;
                var list = this.GetListByCommand(commandString);

                ret.ObjValue = list;
                ret.Result = true;
            }
            catch (Exception e)
            {
                ret.Result = false;
                ret.Description = e.ToString();
                ret.ObjValue = null;

                LogUtil.LogError(e);
            }

            return ret;
        }

        /// <summary>
        /// Only the first matching row is returned; if none matches, Result is still true and
        /// ObjValue is left unset, so callers must check ObjValue rather than Result.
        /// </summary>
        public void GetObjItemsByPathtId(Int64 PId, Action<FuncResult<QueueItem>> callback)
        {
            FuncResult<QueueItem> ret = new FuncResult<QueueItem>();
            try
            {
                string commandString = "select " + QUERY_FIELD + " from " + DATABASE_NAME + " where PathID = " + PId + " and CurrentUserID=" + WellaNoSystem.Instance.Customer.CustomerID;
                var list = this.GetListByCommand(commandString);

                if (list != null && list.Count > 0)
                {
                    ret.ObjValue = list[0];
                }
                ret.Result = true;
            }
            catch (Exception e)
            {
                ret.Result = false;
                ret.Description = e.ToString();
                ret.ObjValue = null;

                LogUtil.LogError(e);
            }

            if (callback != null)
            {
                callback(ret);
            }
        }

        private List<QueueItem> GetListByCommand(string commandText)
        {
            return this.GetListByCommand(commandText, null);
        }

        /// <summary>
        /// Returns an empty list, not null, when the reader is null or yields no rows.
        /// </summary>
        private List<QueueItem> GetListByCommand(string commandText, IDictionary<string, object> data)
        {
            List<QueueItem> resut = new List<QueueItem>();
            IEnumerable<List<object>> reader = this.dbHelper.ExecuteReader(commandText, data);
            if (reader != null)
            {
                var ie = reader.GetEnumerator();
                List<object> ret = null;
                while (ie.MoveNext())
                {
                    ret = ie.Current;
                    QueueItem pitem = new QueueItem();
                    // Each value is read by its index in QUERY_FIELD order, with null text columns
                    // turned into empty strings and numeric columns falling back to 0 when
                    // StringUtil cannot convert them.
                    pitem.Command = ret[0]?.ToString() ?? "";
                    pitem.CreateTime = StringUtil.StrToDate(ret[1]);
                    pitem.ModifyTime = StringUtil.StrToDate(ret[2]);
                    pitem.CloudPath = ret[3]?.ToString() ?? "";
                    pitem.LocalPath = ret[4]?.ToString() ?? "";
                    pitem.Size = StringUtil.StrToLong(ret[5], 0);
                    pitem.CurrentUserID = StringUtil.StrToLong(ret[6],0);
                    pitem.PathID = StringUtil.StrToLong(ret[7], 0);
                    pitem.Status = StringUtil.StrToInt(ret[8], 0);
                    pitem.ObjType = StringUtil.StrToInt(ret[9], 0);

                    resut.Add(pitem);
                }
            }

            return resut;
        }


        /// <summary>
        /// Rewrites all stored fields except PathID and CurrentUserID, for every row with this
        /// PathID belonging to the current customer.
        /// </summary>
        public void UpdateObjItemById(long pId, QueueItem updateTarget, Action<FuncResult<QueueItem>> callback)
        {
            FuncResult<QueueItem> ret = new FuncResult<QueueItem>();
            try
            {
                // Text and date values go through DBHelper's ToSqlStrValue and ToSqlDateValue,
                // while numeric fields are appended as plain numbers.
                string sql = "Update " + DATABASE_NAME
                                + " set Command = " + DBHelper.ToSqlStrValue(updateTarget.Command)
                                + ",CreateTime = " + DBHelper.ToSqlDateValue(updateTarget.CreateTime)
                                + ",ModifyTime = " + DBHelper.ToSqlDateValue(updateTarget.ModifyTime)
                                + ",CloudPath = " + DBHelper.ToSqlStrValue(updateTarget.CloudPath)
                                + ",LocalPath = " + DBHelper.ToSqlStrValue(updateTarget.LocalPath)
                                + ",Size = " + updateTarget.Size
                                + ",Status = " + updateTarget.Status
                                + ",ObjType = " + updateTarget.ObjType
                                + " where PathID=" + pId + " and CurrentUserID=" + WellaNoSystem.Instance.Customer.CustomerID;

                // The count ExecuteSQL returns is not checked, so Result is true even when no row
                // matched pId.
                dbHelper.ExecuteSQL(sql);

                ret.Result = true;
                ret.ObjValue = updateTarget;

            }
            catch (Exception e)
            {
                ret.Result = false;
                ret.Description = e.ToString();
                // ObjValue carries updateTarget on failure as well, so only Result and Description
                // tell the two outcomes apart.
                ret.ObjValue = updateTarget;

                LogUtil.LogError(e);
            }
            if (callback != null)
            {
                callback(ret);
            }
        }

    }
}
