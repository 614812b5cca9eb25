/*
 * Stores sync task records in a local database table and creates that table when an instance is
 * constructed and the table is absent. Inserts go through DBHelper.BatchInsert with a template of
 * parameter names and a generator that supplies one row per call. Delete and update build SQL text
 * directly and limit rows to the current customer's ID. The public operations catch exceptions,
 * log them, and report the outcome through a FuncResult passed to an optional callback after the
 * work finishes.
 */
using System;
using System.Collections.Generic;
using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace WebDAV.SQLiteClient;

public class DBSyncTask
{
    static object locker = new object();

    static string DATABASE_NAME = "TALRORO_SyncTask";
    static string DATABASE_CREATE = "create table if not exists " + DATABASE_NAME + " (TaskID NUMERIC, CreatorID NUMERIC,TaskName nvarchar(50) null, CreateTime  nvarchar(20) null, ModifyTime  nvarchar(20) null,  RemotePath nvarchar(1024) null, LocalPath nvarchar(1024) null,SyncDir int, SyncType int, LastSyncTime nvarchar(20) null, Status int, Enabled int)";
    /// <summary>
    /// Lists the columns in table order; GetListByCommand reads rows by position under this order,
    /// with index 1 as CreatorID and index 3 as CreateTime.
    /// </summary>
    static string QUERY_FIELD = "TaskID, CreatorID, TaskName, CreateTime, ModifyTime, RemotePath, LocalPath,SyncDir, SyncType, LastSyncTime, Status, Enabled";
    private DBHelper dbHelper;
    public DBSyncTask()
    {
        dbHelper = new DBHelper();
        if (!dbHelper.CheckTableExists(DATABASE_NAME))
        {
            dbHelper.ExecuteSQL(DATABASE_CREATE);
        }
    }

    private bool InsertOneSyncTask(SyncTask item)
    {
        return this.InsertOneSyncTask(new List<SyncTask> { item });
    }

    /// <summary>
    /// TaskID is absent from the column list, so inserted rows leave it to the database. The first
    /// dictionary fixes the parameter names with typed placeholders. The lambda then returns one
    /// filled set per call, advancing seq, and returns null once seq reaches items.Count: two items
    /// give items[0], then items[1], then null, and an empty list gives null on the first call.
    /// </summary>
    private bool InsertOneSyncTask(List<SyncTask> items)
    {
        string addSql = "INSERT INTO " + DATABASE_NAME + "(CreatorID, TaskName, CreateTime, ModifyTime, RemotePath, LocalPath,SyncDir, SyncType, LastSyncTime, Status, Enabled) VALUES(@CreatorID, @TaskName, @CreateTime, @ModifyTime, @RemotePath, @LocalPath,@SyncDir, @SyncType, @LastSyncTime, @Status, @Enabled);";
        IDictionary<string, object> dictionary = new Dictionary<string, object>();
        dictionary.Add("@CreatorID", 0);
        dictionary.Add("@TaskName", "");
        dictionary.Add("@CreateTime", "");
        dictionary.Add("@ModifyTime", "");
        dictionary.Add("@RemotePath", "");
        dictionary.Add("@LocalPath", "");
        dictionary.Add("@SyncDir", 0);
        dictionary.Add("@SyncType", 0);
        dictionary.Add("@LastSyncTime", "");
        dictionary.Add("@Status", 0);
        dictionary.Add("@Enabled", 0);
        int seq = 0;
        dbHelper.BatchInsert(addSql, dictionary, () =>
        {
            if (seq >= items.Count)
                return null;

            var currItem = items[seq++];
            var nextDict = new Dictionary<string, object>();
            nextDict["@CreatorID"] = currItem.CreatorID;
            nextDict["@TaskName"] = currItem.TaskName;
            nextDict["@CreateTime"] = currItem.CreateTime;
            nextDict["@ModifyTime"] = currItem.ModifyTime;
            nextDict["@RemotePath"] = currItem.RemotePath;
            nextDict["@LocalPath"] = currItem.LocalPath;
            nextDict["@SyncDir"] = currItem.SyncDir;
            nextDict["@SyncType"] = currItem.SyncType;
            nextDict["@LastSyncTime"] = currItem.LastSyncTime;
            nextDict["@Status"] = currItem.Status;
            nextDict["@Enabled"] = currItem.Enabled;

            return nextDict;
        });
        return true;
    }

    /// <summary>
    /// Result is true only when at least one row was removed, and ObjValue holds the row count. On
    /// an exception, Result is false, Description holds the exception text and the count is 0. The
    /// callback runs after either outcome.
    /// </summary>
    public void DeleteByTaskName(string taskName, Action<FuncResult<int>>? callback)
    {
        FuncResult<int> funcResult = new FuncResult<int>();
        try
        {
            // Single quotes are doubled to keep the name inside the SQL literal, e.g. O'Neil
            // becomes 'O''Neil'; a null name becomes an empty literal.
            string sqlstr = "Delete from " + DATABASE_NAME + " where TaskName='" + taskName?.Replace("'", "''") + "' and CreatorID=" + WellaNoSystem.Instance.Customer.CustomerID.ToString();
            int execRes = dbHelper.ExecuteSQL(sqlstr);
            funcResult.Result = execRes > 0;
            funcResult.ObjValue = execRes;
        }
        catch (Exception e)
        {
            funcResult.Result = false;
            funcResult.Description = e.ToString();
            funcResult.ObjValue = 0;
            LogUtil.LogError(e);
        }
        if (callback != null)
            callback(funcResult);
    }

    private List<SyncTask> GetListByCommand(string commandText)
    {
        return this.GetListByCommand(commandText, null);
    }

    /// <summary>
    /// Builds one SyncTask per returned row by reading columns by position; a null reader result
    /// yields an empty list.
    /// </summary>
    private List<SyncTask> GetListByCommand(string commandText, IDictionary<string, object> data)
    {
        List<SyncTask> result = new List<SyncTask>();

        IEnumerable<List<object>> readerResult = dbHelper.ExecuteReader(commandText, data);
        if (readerResult != null)
        {
            var enumerator = readerResult.GetEnumerator();
            List<object> item = null;
            while (enumerator.MoveNext())
            {
                item = enumerator.Current;
                SyncTask useritem = new SyncTask();
                // Column 3 is parsed as a date, and column 1 as a long with 0 passed as the
                // fallback.
                useritem.CreateTime = StringUtil.StrToDate(item[3]);
                useritem.CreatorID = StringUtil.StrToLong(item[1], 0);

                result.Add(useritem);
            }
        }
        return result;
    }

    /// <summary>
    /// Overwrites every column of the row that matches TaskName and the current customer's ID.
    /// TaskName appears in both SET and WHERE with the same value, so this method cannot rename a
    /// task. Text and dates go through the DBHelper literal helpers, while the numeric fields are
    /// concatenated directly.
    /// </summary>
    public void UpdateObjItemById(SyncTask updateTarget, Action<FuncResult<SyncTask>>? callback)
    {
        FuncResult<SyncTask> funcResult = new FuncResult<SyncTask>();
        try
        {
            string sqlstr = "Update " + DATABASE_NAME + " set " +
                "CreatorID = " + updateTarget.CreatorID.ToString() + "," +
                "TaskName = " + DBHelper.ToSqlStrValue(updateTarget.TaskName) + "," +
                "CreateTime = " + DBHelper.ToSqlDateValue(updateTarget.CreateTime) + "," +
                "ModifyTime = " + DBHelper.ToSqlDateValue(updateTarget.ModifyTime) + "," +
                "RemotePath = " + DBHelper.ToSqlStrValue(updateTarget.RemotePath) + "," +
                "LocalPath = " + DBHelper.ToSqlStrValue(updateTarget.LocalPath) + "," +
                "SyncDir = " + updateTarget.SyncDir + "," +
                "SyncType = " + updateTarget.SyncType + "," +
                "LastSyncTime = " + DBHelper.ToSqlDateValue(updateTarget.LastSyncTime) + "," +
                "Status = " + updateTarget.Status + "," +
                "Enabled = " + updateTarget.Enabled + " " +
                "Where TaskName=" + DBHelper.ToSqlStrValue(updateTarget.TaskName) + " and CreatorID=" + WellaNoSystem.Instance.Customer.CustomerID.ToString();
            // The affected-row count is not checked, so Result is true whenever no exception
            // occurs, even if no row matched.
            dbHelper.ExecuteSQL(sqlstr);
            funcResult.Result = true;
            funcResult.ObjValue = updateTarget;
        }
        catch (Exception e)
        {
            funcResult.Result = false;
            funcResult.Description = e.ToString();
            funcResult.ObjValue = updateTarget;
            LogUtil.LogError(e);
        }
        if (callback != null)
            callback(funcResult);
    }
}
