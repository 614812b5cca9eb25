using System;
using System.Text;
using DriveProxyCore.Command.MapDrive;
using Newtonsoft.Json;
using TALRORO.WindowsPhoneDataEntities.MOD;
using WebDAVProxyCore.Data;
using WebDAVProxyCore.Http;
using WebDAVProxyCore.Server;
using WebDAVProxyCore.Util;

namespace WebDAVProxyCore.Command
{
    /// <summary>
    /// Commands of the desktop app to the service: "EXECUTE /&lt;method&gt; HTTP/1.1" with the method's
    /// argument as the body. The answer is the JSON of a FuncResult&lt;bool&gt; (the drive mapper answers
    /// its own JSON).
    ///   DRIVEMGR_*          the drive mapper (map, rename, unmap, ...), body = the drive as JSON;
    ///   LOCKACTION          unlock a cloud file the user chose, body = its cloud path;
    ///   LOCKEDFILEISCLOSED  the app's answer whether locked files are closed, body = "pid|path|...";
    ///   EVT_LOGOFF          the user logs off: clean up the session.
    /// The Windows user is the request's (x-WinSSID header, else the request's SSID).
    /// </summary>
    public class EXECUTE
    {
        public const string DriveManagerPrefix = "DRIVEMGR_";
        public const string LockAction = "LOCKACTION";
        public const string LockedFileIsClosed = "LOCKEDFILEISCLOSED";
        public const string EvtLogoff = "EVT_LOGOFF";

        /// <summary>Runs after a LOCKACTION unlock, with the cloud path.</summary>
        public static Action<string> CommandHandler;

        public static Action<string> LockedFileIsClosedCommandHandler;

        public static Action<long> LogoffCleanupHandler;

        /// <summary>The drive mapper the service runs with; none means drive commands are refused.</summary>
        public static IDriveMapper DriveMapper;

        public void Process(HttpRequest request, HttpResponse response)
        {
            string method = (request.RequestPath ?? "").Trim('/').ToUpperInvariant();
            string body = request.ReadWholeBodyContent();
            string winSSID;
            ConstructDataSet userDS;
            if (!request.Headers.TryGetValue(HttpServer.WinSSIDHeader, out winSSID) || string.IsNullOrEmpty(winSSID))
            {
                userDS = request.GetConstructDataSet(request.WindowsSSID);
                winSSID = request.WindowsSSID;
            }
            else
            {
                userDS = request.GetConstructDataSet(winSSID);
            }
            if (string.IsNullOrEmpty(userDS.sessionID) && userDS.IsNameOrPasswordExist)
            {
                userDS.login();
            }
            LogUtil.LogInfo($"[EXECUTE] - {method}, winSSID={winSSID}");

            string answer;
            if (method.StartsWith(DriveManagerPrefix))
            {
                if (DriveMapper == null)
                {
                    answer = Answer(false, 501, "No drive mapper");
                }
                else
                {
                    answer = DriveMapper.Process(method, body, winSSID);
                }
            }
            else if (method == LockAction)
            {
                answer = Unlock(request, body.Trim(), winSSID);
            }
            else if (method == LockedFileIsClosed)
            {
                LockedFileIsClosedCommandHandler?.Invoke(body);
                answer = Answer(true, 0, "");
            }
            else if (method == EvtLogoff)
            {
                ConstructDataSet ds = ConstructDataSet.GetDataSetByWinSSID(winSSID);
                long custID = ds != null ? ds.customerID : request.ReqUserID;
                bool started = LogoffCleaner.StartCleanup(custID, winSSID);
                answer = Answer(started, 0, started ? "" : "Cleanup already running");
            }
            else
            {
                answer = Answer(false, 404, "Unknown command " + method);
            }

            byte[] bytes = Encoding.UTF8.GetBytes(answer ?? "");
            response.HttpStatusCode = 200;
            response.HttpStatusDescription = "OK";
            response.AddHeader("Content-Type", "application/json; charset=utf-8");
            response.AddHeader("Content-Length", bytes.Length.ToString());
            response.OutputHeader("");
            response.Send(bytes, 0, bytes.Length);
        }

        private string Unlock(HttpRequest request, string cloudPath, string winSSID)
        {
            if (string.IsNullOrEmpty(cloudPath))
            {
                return Answer(false, 2, "No path");
            }
            ConstructDataSet ds = ConstructDataSet.GetDataSetByWinSSID(winSSID);
            long custID = ds != null ? ds.customerID : request.ReqUserID;
            FuncResult<LockItemInfo> ret = new SvcAPIUtil(custID).APIEditLockUnlockFileEx("unlock", cloudPath, "W", "E", 0, "", "", "true");
            new LockManager(custID).Remove(cloudPath);
            LockManager.RemoveLockOpeningIO(cloudPath);
            CommandHandler?.Invoke(cloudPath);
            return Answer(ret != null && ret.Result, ret != null ? ret.status : -1, ret?.Description);
        }

        private static string Answer(bool result, int status, string description)
        {
            FuncResult<bool> r = new FuncResult<bool>();
            r.Result = result;
            r.ObjValue = result;
            r.status = status;
            r.Description = description;
            return JsonConvert.SerializeObject(r);
        }
    }
}
