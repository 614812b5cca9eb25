/*
 * Keeps one instance per SSID in a static dictionary, each holding that SSID's login state and a
 * settings helper that every instance for the same SSID shares. The static constructor hooks two
 * callbacks on WellaNoSystem.Instance. One pushes new session IDs into cached instances by
 * username. The other sends a disconnect notification when the server reports a login error for
 * the stored credentials. login runs under a global lock and throttles attempts within 60 seconds
 * of a rejected login. It retries the API call, reports failures to the UI, re-registers the
 * instance and then starts local cache maintenance for the customer.
 */
using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using WebDAVProxyCore.Notify;

namespace WebDAVProxyCore.Util
{
    public class ConstructDataSet
    {
        /// <summary>
        /// Runs once, before the type is first used, so both callbacks exist before any instance
        /// logs in; each callback walks every cached instance at the time it fires.
        /// </summary>
        static ConstructDataSet()
        {

            // Every cached instance whose customer username matches case-insensitively gets the
            // new session; sessionID and Customer.SesID are both set so later calls that read
            // either see the same value.
            WellaNoSystem.Instance.UpdateCustomSessionHandler = (cust, sesID) =>
            {
                foreach (KeyValuePair<string, ConstructDataSet> kv in _constructDataSetDic)
                {
                    if (kv.Value.Customer != null && string.Compare(kv.Value.Customer.Username, cust.Username, true) == 0)
                    {
                        kv.Value.sessionID = sesID;
                        kv.Value.Customer.SesID = sesID;
                        kv.Value.Customer.UserType = cust.UserType;
                    }
                }
            };
            // An instance matches when either its Username or its loginusername setting equals the
            // reported name, and its stored password also equals the reported one; the return
            // after the first match means at most one Disconnect is sent per callback.
            WellaNoSystem.Instance.changePasswordHandler = (userName, password, status) =>
            {
                LogUtil.LogError("[ConstructDataSet] - The server returned a login-error message. Send a message to the UI to logout.");
                foreach (KeyValuePair<string, ConstructDataSet> kv in _constructDataSetDic)
                {
                    if (kv.Value.configHelper != null)
                    {
                        string curUserName = kv.Value.configHelper.GetValue("Username");
                        string curPassword = kv.Value.configHelper.GetValue("Password");
                        var loginUserName = kv.Value.configHelper.GetValue("loginusername");
                        if (string.Compare(curUserName, userName, true) == 0 || string.Compare(loginUserName, userName, true) == 0)
                        {
                            if (string.Compare(curPassword, password, false) == 0)
                            {
                                NotifyManager.Instance.SendNotification(DataContract.Command.TransferAction.Disconnect, 100, Utility.GetGUIDString(),
                                    "", Localizer.T("UsernameOrPasswordIncorrect"), kv.Value.SSID);
                                LogUtil.LogError("[ConstructDataSet] - The server returned a login-error message. Successfully send a message to the UI to logout.");
                                return;
                            }
                        }
                    }
                }
            };
        }
        /// <summary>
        /// Keyed by SSID, so each SSID has at most one registered instance; lookups by customer ID
        /// must scan the values.
        /// </summary>
        private static ConcurrentDictionary<string, ConstructDataSet> _constructDataSetDic
            = new ConcurrentDictionary<string, ConstructDataSet>();
        /// <summary>
        /// Taken from dictConfigHelper when one exists, so all instances built for the same SSID
        /// read and write the same settings object.
        /// </summary>
        public WebDAVConfigHelper configHelper;
        private ApiUtil apiUtil;
        private static ConcurrentDictionary<string, WebDAVConfigHelper> dictConfigHelper
            = new ConcurrentDictionary<string, WebDAVConfigHelper>();
        /// <summary>
        /// Static, so the throttle counter is shared by all instances; the one-minute notice is
        /// shown only while it is zero, that is, once per throttled burst.
        /// </summary>
        private static int count = 0;
        /// <summary>
        /// Time of the last rejected login; MinValue lets the first call through, and failures
        /// meant to allow a quick retry set it ten minutes back so the 60-second check passes at
        /// once.
        /// </summary>
        public DateTime inviladTime = DateTime.MinValue;
        public string sessionID { get; set; }
        public long customerID { get; set; }
        /// <summary>
        /// Username of the last successful login; when the Username setting no longer matches it,
        /// loginInternal clears sessionID and forces a new login.
        /// </summary>
        private string prevUsername;
        public Customers Customer { get; set; }
        private string SSID = "";
        /// <summary>
        /// Last login result, kept between calls; when sessionID is already set, loginInternal
        /// returns this stored result without calling the API.
        /// </summary>
        private FuncResult<Customers> fRet;
        /// <summary>
        /// Static, so login calls for different SSIDs are also serialized, not only calls on the
        /// same instance.
        /// </summary>
        private static readonly object lockObj = new object();

        /// <summary>
        /// Reads the settings on every get; values assigned to it are ignored.
        /// </summary>
        public bool IsNameOrPasswordExist // If name or password is empty, don't persi to register list.
        {
            get { return GetNameAndPassword(); }
            set { }
        }

        /// <summary>
        /// The settings helper is created, given defaults and granted file permissions only the
        /// first time an SSID is seen; later instances reuse it. The instance is registered only
        /// for a non-empty SSID, and only if none is registered yet.
        /// </summary>
        public ConstructDataSet(string ssid)
        {
            SSID = ssid;
            if (!dictConfigHelper.TryGetValue(ssid, out configHelper))
            {
                configHelper = new WebDAVConfigHelper();
                configHelper.SwitchSettingPath(ssid);
                SetDefaultSetting();
                // Both factories store this helper, so if two constructors race for the same SSID
                // the later write wins and the dictionary holds its helper.
                dictConfigHelper.AddOrUpdate(ssid, key =>
                {
                    return configHelper;
                },
                (key, oldValue) =>
                {
                    return configHelper;
                });
                bool isNonServiceMode = ProxyModeHelper.IsNonServiceMode();
                // File permissions are granted only in service mode; in non-service mode the
                // settings belong to the client alone.
                if (!isNonServiceMode) // online mode: 设置权限  | only client has settings when non-service mode
                {
                    AddAuthorityForSetting(ssid);
                }

            }
            // Each instance gets its own ApiUtil for login calls, while permission changes go
            // through the shared Singleton instance.
            apiUtil = new ApiUtil();

            if (!string.IsNullOrEmpty(ssid))
            {
                TrytoCacheObject(this);
            }
        }

        /// <summary>
        /// Writes a default only where the setting is empty, so values the user already set are
        /// kept.
        /// </summary>
        private void SetDefaultSetting()
        {
            string isHideBalloon = configHelper.GetValue("IsHideBalloon");
            if (string.IsNullOrEmpty(isHideBalloon))
            {
                configHelper.SetValue("IsHideBalloon", "false"); //default
            }
            string isEnableEventLog = configHelper.GetValue("IsEnableEventLog");
            if (string.IsNullOrEmpty(isEnableEventLog))
            {
                configHelper.SetValue("IsEnableEventLog", "true"); //default
            }
        }

        /// <summary>
        /// 添加配置文件权限
        /// </summary>
        /// <param name="ssid"></param>
        private void AddAuthorityForSetting(string ssid)
        {
            // Creates the two-level folder under the common application-data directory if it is
            // missing, then grants full control on every file at its top level, not only the
            // settings file.
            string fp = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            fp = Path.Combine(fp, @"WellaNo");
            if (!Directory.Exists(fp))
            {
                Directory.CreateDirectory(fp);
            }
            fp = Path.Combine(fp, @"CloudDrive");
            if (!Directory.Exists(fp))
            {
                Directory.CreateDirectory(fp);
            }

            string settingPath = "Settings.bin";
            string[] sa = Directory.GetFiles(fp, "*.*", SearchOption.TopDirectoryOnly);
            // An empty folder means there is nothing to grant.
            if (sa == null || sa.Length == 0)
                return;

            foreach (string p in sa)
            {
                string file = p;
                // Each file has its own try block, so a failure on one file is logged and the rest
                // are still processed.
                try
                {
                    Singleton<ApiUtil>.Instance.AddFileSecurity(file, ApiUtil.USERACCOUNT, FileSystemRights.FullControl, AccessControlType.Allow);
                    // The local service account is added only when its name does not contain
                    // \SYSTEM.
                    if (ApiUtil.LOCALSERVICEACCOUNT.IndexOf(@"\SYSTEM", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        Singleton<ApiUtil>.Instance.AddFileSecurity(file, ApiUtil.LOCALSERVICEACCOUNT, FileSystemRights.FullControl, AccessControlType.Allow);
                    }

                    using var current = WindowsIdentity.GetCurrent();
                    // 给MicrosoftAccount添加授权
                    foreach (var group in current.Groups)
                    {
                        // Translate turns each group SID of the current identity into an account
                        // name, so the prefix test can be made on the readable name.
                        var sid = group.Translate(typeof(NTAccount));
                        // 只有是Microsoft账户登录的时候，才应该给Microsoft账户授权
                        if (sid.Value.StartsWith("MicrosoftAccount", StringComparison.OrdinalIgnoreCase))
                        {
                            Singleton<ApiUtil>.Instance.AddFileSecurity(file, sid.Value, FileSystemRights.FullControl, AccessControlType.Allow);
                        }
                    }
                }
                catch (Exception expFile)
                {
                    // might not able to do this.
                    TALRORO.Common.Util.LogUtil.IsEnabled = true;
                    // Logging is switched on and started here so the error is written even if
                    // logging was off.
                    TALRORO.Common.Util.LogUtil.Start();
                    TALRORO.Common.Util.LogUtil.LogError("[ConstructDataSet] - " + expFile.Message + "---" + expFile.StackTrace);
                }
            }
        }

        /// <summary>
        /// The static lock makes the whole loginInternal sequence, including the throttle counter
        /// and the dictionary re-registration, run for one caller at a time.
        /// </summary>
        public FuncResult<Customers> login()
        {
            FuncResult<Customers> fr = null;
            lock (lockObj)
            {
                fr = loginInternal();
            }

            return fr;
        }

        /// <summary>
        /// Decides first whether a fresh login is needed, then applies the one-minute throttle,
        /// then retries the API login and reports the outcome. It always finishes by re-registering
        /// this instance and starting cache maintenance. Returns null only when throttled;
        /// otherwise it returns the last login result.
        /// </summary>
        public FuncResult<Customers> loginInternal()
        {
            string username = configHelper.GetValue("Username");
            string newUsername = username;
            string password = configHelper.GetValue("Password");

            // Example: on the first call prevUsername is null, so sessionID is cleared and a full
            // login follows; if the Username setting later changes from one name to another, the
            // mismatch also clears it.
            if (string.IsNullOrEmpty(newUsername) || (string.IsNullOrEmpty(prevUsername) || string.Compare(newUsername, prevUsername, true) != 0))
            {
                sessionID = "";
                newUsername = "";
            }

            // Example: a rejected login at 10:00:00 sets inviladTime; a call at 10:00:30 gives sec
            // = 30 and returns null, with the notice only if count was zero; a call at 10:01:05
            // resets count and goes on.
            double sec = DateTime.Now.Subtract(inviladTime).TotalSeconds;
            if (sec < 60)
            {
                if (count == 0)
                {
                    NotifyManager.Instance.SendNotification(DataContract.Command.TransferAction.MessageBox, 100, Utility.GetGUIDString(),
                                        "", Localizer.T("LoginAgainAfterOneMinute"), SSID);
                    LogUtil.LogError("[ConstructDataSet] - Log on frequency is too fast, will try to log on after 1 minute.");
                }
                count++;
                return null;
            }
            else
            {
                count = 0;
            }

            // With a session already present, the retry loop is skipped and the stored fRet is
            // returned after re-registration.
            if (string.IsNullOrEmpty(sessionID))
            {
                LogUtil.LogInfo($"[ConstructDataSet] - sessionID is empty, start login (max {Customers.MaximumRetry} retries).");
                for (int i = 0; i < Customers.MaximumRetry; i++)
                {
                    try
                    {
                        // Forces a re-read on every attempt so the values on disk since the last
                        // read are used; if it throws, the values already loaded are used.
                        configHelper.ReadConfig(true);
                    }
                    catch (Exception exp)
                    {
                        LogUtil.LogError(exp.StackTrace);
                    }

                    newUsername = configHelper.GetValue("Username");
                    password = configHelper.GetValue("Password");
                    if (string.IsNullOrEmpty(newUsername) || string.IsNullOrEmpty(password))
                    {
                        LogUtil.LogError($"[ConstructDataSet] - Username/password is empty after force refresh; new username={newUsername}; password empty:{(string.IsNullOrEmpty(password)?"true":"false")}");
                    }

                    // A missing username or password waits 300 ms and retries; only the last
                    // attempt notifies the UI. If every attempt ends here, fRet keeps whatever
                    // value it had before.
                    if (string.IsNullOrEmpty(newUsername))
                    {
                        if (i == Customers.MaximumRetry - 1)
                        {
                            NotifyManager.Instance.SendNotification(DataContract.Command.TransferAction.MessageBox, 100, Utility.GetGUIDString(),
                                "", Localizer.T("CannotGetUsernameFormat", Customers.MaximumRetry), SSID);
                        }
                        LogUtil.LogError($"[ConstructDataSet] - Cannot get username. times: {i + 1}");
                        System.Threading.Thread.Sleep(300);
                        continue;
                    }
                    if (string.IsNullOrEmpty(password))
                    {
                        if (i == Customers.MaximumRetry - 1)
                        {
                            NotifyManager.Instance.SendNotification(DataContract.Command.TransferAction.MessageBox, 100, Utility.GetGUIDString(),
                                "", Localizer.T("CannotGetPasswordFormat", Customers.MaximumRetry), SSID);
                        }
                        LogUtil.LogError($"[ConstructDataSet] - Cannot get password. times: {i + 1}");
                        System.Threading.Thread.Sleep(300);
                        continue;
                    }

                    // logon for only the first time (in cache we can not have anything)
                    if (string.IsNullOrEmpty(sessionID))
                    {
                        fRet = apiUtil.APILogin(newUsername, password);
                    }

                    // prevUsername is set from the username read at the start of the call, not
                    // from the value reloaded inside the loop.
                    if (fRet is { Result: true })
                    {
                        Customer = fRet!.ObjValue;
                        sessionID = fRet.ObjValue.SesID;
                        customerID = fRet.ObjValue.CustomerID;
                        prevUsername = username;
                        LogoffGate.ExitCleanup();
                        break;
                    }
                    else if (fRet is { Result: false }) // for password incorrect, it is login failed
                    {
                        try
                        {
                            if (string.IsNullOrEmpty(fRet.Description) || fRet.Description == "null")
                            {
                                LogUtil.LogError($"[ConstructDataSet] - times {i}, Catch err in Login --- api-status:{fRet.status}, host={WellaNoSystem.Instance.Host} response error.");
                            }
                            else
                            {
                                LogUtil.LogError($"[ConstructDataSet] - times {i}, Catch err in Login --- api-status:{fRet.status}, api-descr={fRet.Description}, host={WellaNoSystem.Instance.Host}");
                            }

                            if (fRet.status == 1)
                            {
                                inviladTime = DateTime.Now;
                                fRet.Description = Localizer.T("UsernameOrPasswordIncorrect");
                                break;
                            }
                            else if (fRet.status == 63)
                            {
                                inviladTime = DateTime.Now;
                                fRet.Description = Localizer.T("UsernameOrPasswordIncorrect");
                                break;
                            }
                            else if (fRet.status == 69)
                            {
                                inviladTime = DateTime.Now;
                                fRet.Description = Localizer.T("TwoFactorAuthenticationRequired");
                                break;
                            }
                            else if (fRet.status == 70)
                            {
                                inviladTime = DateTime.Now;
                                fRet.Description = Localizer.T("DeviceIDRequired");
                                break;
                            }
                            else if (fRet.status == 71)
                            {
                                inviladTime = DateTime.Now;
                                fRet.Description = Localizer.T("SetTwoFactorOnWebsite");
                                break;
                            }
                        }
                        catch (Exception exp)
                        {
                            LogUtil.LogError($"[ConstructDataSet] - Exception in login status check, times {i}, error: {exp.Message}");
                            // An exception while checking the status moves inviladTime ten minutes
                            // back so the throttle does not block the next call, and the loop goes
                            // on to the next attempt.
                            inviladTime = DateTime.Now.AddMinutes(-10);
                        }
                        System.Threading.Thread.Sleep(300); // Prevent clicking on the network drive immediately triggers a login failure
                    }
                    else
                    {
                        // when the network is not working: fRet may = null
                        inviladTime = DateTime.Now.AddMinutes(-10);
                        // A null result also moves inviladTime back and stops retrying, so a later
                        // call can try again at once.
                        break;
                    }
                }

                // Statuses 63 and 1 send a Disconnect with the description; any other failure
                // shows an error box that includes the status number. In both cases a numeric
                // customerid setting replaces customerID.
                if (fRet is { Result: false })
                {
                    string desc = fRet.Description;
                    if (string.IsNullOrEmpty(desc))
                    {
                        desc = Localizer.T("FailedToLogonAccount");
                    }

                    if (fRet.status == 63 || fRet.status == 1) // Username or password is incorrect. 
                    {
                        NotifyManager.Instance.SendNotification(DataContract.Command.TransferAction.Disconnect, 100, Utility.GetGUIDString(),
                                        "", desc, SSID);
                    }
                    else
                    {
                        string descLog = Localizer.T("LoginErrorDetailFormat", fRet.status, desc);
                        NotifyManager.Instance.SendNotification(DataContract.Command.TransferAction.MessageBoxError, 100, Utility.GetGUIDString(),
                                        "", descLog, SSID);
                    }

                    string tmptCustIDStr = configHelper.GetValue("customerid");
                    long tmptCustomerID = 0;
                    if (long.TryParse(tmptCustIDStr, out tmptCustomerID))
                    {
                        customerID = tmptCustomerID;
                        LogUtil.LogError($"[ConstructDataSet] - Use customerID:{customerID} after failed login. UserName:{newUsername}, SSID:{SSID}");
                    }
                }
                else
                {
                    // Reached on success and when fRet is null; the stored customerid is used only
                    // when login left customerID at zero.
                    string tmptCustIDStr = configHelper.GetValue("customerid");
                    long tmptCustomerID = 0;
                    if (long.TryParse(tmptCustIDStr, out tmptCustomerID))
                    {
                        if (customerID == 0)
                        {
                            customerID = tmptCustomerID;
                            LogUtil.LogError($"[ConstructDataSet] - Use customerID is empty after login. UserName:{newUsername}, SSID:{SSID}");
                        }
                        LogUtil.LogInfo($"[ConstructDataSet] - Use customerID:{customerID} after login. UserName:{newUsername}, SSID:{SSID}");
                    }
                }
            }

            // Removing first is needed because TrytoCacheObject keeps an existing entry; after
            // this pair the SSID maps to this instance.
            TryRemove(SSID);
            TrytoCacheObject(this);

            // for cache maintenance
            try
            {
                // Maintenance runs only with a session. The root is the cachepathroot setting, or
                // the default root extended by LocalCache\{customerID} (for example LocalCache\42
                // for customer 42). A custom root that lacks that subfolder is skipped.
                ConstructDataSet cacheHelper = ConstructDataSet.GetDataSetByWinSSID(SSID);
                if (cacheHelper != null && !string.IsNullOrEmpty(sessionID))
                {
                    string subCacheDir = $@"LocalCache\{customerID.ToString()}";
                    string cacheRootFolder = cacheHelper.configHelper.GetValue("cachepathroot");
                    if (string.IsNullOrEmpty(cacheRootFolder))
                    {
                        cacheRootFolder = ReqCache.GetCacheRootFolder();
                        if (!cacheRootFolder.Contains(subCacheDir))
                        {
                            cacheRootFolder = Utility.CombinePath(cacheRootFolder, subCacheDir);
                        }
                    }
                    if (cacheRootFolder.Contains(subCacheDir))
                    {
                        CacheMaintenance.Singleton.BeginMaintenanceEx(cacheRootFolder, SSID, customerID);
                    }
                }
            }
            catch (Exception exp)
            {
                LogUtil.LogError(exp.Message);
            }

            // This is the result of the last API call made, either in this call or in an earlier
            // one when no new login was needed.
            return fRet;
        }

        /// <summary>
        /// True only when both settings are non-empty; any exception while reading counts as
        /// missing.
        /// </summary>
        private bool GetNameAndPassword()
        {
            bool bRet = true;
            try
            {
                string name = configHelper.GetValue("Username");
                string password = configHelper.GetValue("Password");
                if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(password))
                {
                    bRet = false;
                }
            }
            catch (Exception exp)
            {
                LogUtil.LogError("[ConstructDataSet] - " + exp.Message + "---" + exp.StackTrace);
                bRet = false;
            }
            return bRet;
        }

        /// <summary>
        /// Linear scan over all instances; the first match in dictionary order is returned, or null
        /// when none matches. An ID of 0 also matches instances that have not logged in.
        /// </summary>
        public static ConstructDataSet GetDataSetByCustomerID(long custID)
        {
            foreach (KeyValuePair<string, ConstructDataSet> cc in _constructDataSetDic)
            {
                if (cc.Value.customerID == custID)
                {
                    return cc.Value;
                }
            }
            return null;
        }
        public static ConstructDataSet GetDataSetByWinSSID(string winSSID)
        {
            ConstructDataSet cds = null;
            _constructDataSetDic.TryGetValue(winSSID, out cds);
            return cds;
        }

        /// <summary>
        /// The first instance registered for an SSID wins; if another thread adds one between the
        /// lookup and TryAdd, TryAdd returns false and that instance stays.
        /// </summary>
        public static void TrytoCacheObject(ConstructDataSet cds)
        {
            ConstructDataSet existcache;

            bool existed = _constructDataSetDic.TryGetValue(cds.SSID, out existcache);
            if (existed)
            {
                return;
            }
            _constructDataSetDic.TryAdd(cds.SSID, cds);
        }
        /// <summary>
        /// Removing an SSID that is not registered has no effect.
        /// </summary>
        public static void TryRemove(string winSSID)
        {
            ConstructDataSet cds = null;
            _constructDataSetDic.TryRemove(winSSID, out cds);
        }
    }
}
