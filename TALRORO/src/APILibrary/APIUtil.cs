/*
 * Gives the rest of the program one entry point to the server API. Each method builds the matching
 * request object, attaches a callback and calls SendRequestToServer. Many calls come in up to
 * three forms: a direct call that starts the request on the caller's thread, a Thread variant that
 * queues that same call on MyThreadPool, and a Sync variant that blocks on a ManualResetEvent
 * until the callback sets it. Sync variants with a timeout return whatever had been captured when
 * the wait ended, which is the initial value if the callback has not run; those without a timeout
 * block until it runs. _deviceID is the only mutable field declared here and is shared by the
 * logon calls.
 */
using TALRORO.APILibrary.API;
using TALRORO.APILibrary.MOD;
using TALRORO.Common;
using TALRORO.Common.APIUtil;
using TALRORO.Common.Classes;
using TALRORO.Common.Enums;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;


namespace TALRORO.APILibrary
{
    public class APIUtil : APIUtilBase
    {
        /// <summary>
        /// Shared instance. The constructor is also public, so other instances can exist, each with
        /// its own _deviceID.
        /// </summary>
        public static readonly APIUtil Instance = new APIUtil();
        
        /// <summary>
        /// Computed once per instance by UACCheckUtil.GetMachineDeviceID. The first APILogon
        /// overload sends it and the second overload replaces it.
        /// </summary>
        public string _deviceID = UACCheckUtil.GetMachineDeviceID("WIN_VSS_");

        public APIUtil() : base() { }

        #region Login/LogoffSSO
        /// <summary>
        /// Logs on with the device ID currently held in _deviceID; both overloads pass false as the
        /// last APILogon argument.
        /// </summary>
        public void APILogon(string strUserName, string strPassWord, bool bEncrypted, Action<FuncResult<bool>> completeCallBack)
        {
            LogUtil.LogInfo("_deviceID(ShareLib):" + _deviceID);
            new APILogon(strUserName, strPassWord, bEncrypted, _deviceID, false) { ActionCallback = completeCallBack }.SendRequestToServer();
        }

        public void APILogon(string strUserName, string strPassWord, bool bEncrypted, string deviceID, Action<FuncResult<bool>> completeCallBack)
        {
            LogUtil.LogInfo("_deviceID(sharelib assign):" + _deviceID);
            // Stores the caller's device ID before sending, so later calls to the first overload
            // and to ThreadAPILogon use it too. The log line above records the value being
            // replaced.
            _deviceID = deviceID;
            new APILogon(strUserName, strPassWord, bEncrypted, deviceID, false) { ActionCallback = completeCallBack }.SendRequestToServer();
        }

        public void ThreadAPILogon(string strUserName, string strPassWord, bool bEncrypted, Action<FuncResult<bool>> completeCallBack)
        {
            // Queues the first APILogon overload, which reads _deviceID when the queued work runs,
            // not when ThreadAPILogon is called.
            MyThreadPool.QueueUserWorkItem(
                delegate ()
                {
                    APILogon(strUserName, strPassWord, bEncrypted, completeCallBack);
                }
                );
        }
        
        #endregion
        /// <summary>
        /// Queues the SSO logon overload without a client ID; the result arrives through
        /// completeCallBack.
        /// </summary>
        public void ThreadAPISSOLogon(string source, string credential, bool confirm, Action<FuncResult<SSOInfo>> completeCallBack)
        {
            MyThreadPool.QueueUserWorkItem(
                delegate ()
                {
                    APISSOLogon(source, credential, confirm, completeCallBack);
                }
                );
        }

        /// <summary>
        /// Queues the SSO logon overload that forwards clinetID.
        /// </summary>
        public void ThreadAPISSOLogon(string source, string credential, bool confirm, string clinetID, Action<FuncResult<SSOInfo>> completeCallBack)
        {
            MyThreadPool.QueueUserWorkItem(
                delegate ()
                {
                    APISSOLogon(source, credential, confirm, clinetID, completeCallBack);
                }
                );
        }
        public void APISSOLogon(string source, string credential, bool confirm, Action<FuncResult<SSOInfo>> completeCallBack)
        {
            // Sends an empty client ID when the caller supplies none.
            new APISSOlogon(source, credential, confirm, "") { ActionCallback = completeCallBack }.SendRequestToServer();
        }
        public void APISSOLogon(string source, string credential, bool confirm, string clinetID, Action<FuncResult<SSOInfo>> completeCallBack)
        {
            new APISSOlogon(source, credential, confirm, clinetID) { ActionCallback = completeCallBack }.SendRequestToServer();
        }
        /// <summary>
        /// Requests a device auth code; the four strings go to APIGetDeviceAuthCode in the order
        /// given.
        /// </summary>
        public void APIGetDeviceAuthCode(string id, string name, string descr, string ac, Action<FuncResult<AuthCode>> completeCallBack)
        {
            new APIGetDeviceAuthCode(id, name, descr, ac) { ActionCallback = completeCallBack }.SendRequestToServer();
        }
        public void ThreadAPIGetDeviceAuthCode(string id, string name, string descr, string ac, Action<FuncResult<AuthCode>> completeCallBack)
        {
            MyThreadPool.QueueUserWorkItem(
                delegate ()
                {
                    APIGetDeviceAuthCode(id, name, descr, ac, completeCallBack);
                }
                );
        }
        public void APIUpdateDeviceInfo(string id, string name, string descr, Action<FuncResult<bool>> completeCallBack)
        {
            new APIUpdateDeviceInfo(id, name, descr) { ActionCallback = completeCallBack }.SendRequestToServer();
        }
        public void ThreadAPIUpdateDeviceInfo(string id, string name, string descr, Action<FuncResult<bool>> completeCallBack)
        {
            MyThreadPool.QueueUserWorkItem(
                delegate ()
                {
                    APIUpdateDeviceInfo(id, name, descr, completeCallBack);
                }
                );
        }

        /// <summary>
        /// The public name differs from the request type: this sends an APISendDRDEventToServer.
        /// </summary>
        public void APISendEventsToServer(string remoteID, string viewID, string viewName, string reportStatus, Action<FuncResult<bool>> completeCallBack)
        {
            new APISendDRDEventToServer(remoteID, viewID, viewName, reportStatus) { ActionCallback = completeCallBack }.SendRequestToServer();
        }
        public void ThreadAPISendEventsToServer(string remoteID, string viewID, string viewName, string reportStatus, Action<FuncResult<bool>> completeCallBack)
        {
            MyThreadPool.QueueUserWorkItem(
                delegate ()
                {
                    APISendEventsToServer(remoteID, viewID, viewName, reportStatus, completeCallBack);
                }
                );
        }
        /// <summary>
        /// Forwards the three IDs in the same order the APIVerfiyDevicePermission constructor takes
        /// them: remote, session, local.
        /// </summary>
        public void APIVerfiyDevicePermission(string remoteID, string sesID, string localID, Action<FuncResult<bool>> completeCallBack)
        {
            new APIVerfiyDevicePermission(remoteID, sesID, localID) { ActionCallback = completeCallBack }.SendRequestToServer();
        }
        public void ThreadAPIVerfiyDevicePermission(string remoteID, string sesID, string localID, Action<FuncResult<bool>> completeCallBack)
        {
            MyThreadPool.QueueUserWorkItem(
                delegate ()
                {
                    APIVerfiyDevicePermission(remoteID, sesID, localID, completeCallBack);
                }
                );
        }
        /// <summary>
        /// Passes DeviceID as given; it does not use _deviceID.
        /// </summary>
        public void APISignUpNewUser(string username, string password, string EmailAddress, string SecurityKey, string DeviceID, Action<FuncResult<bool>> completeCallBack)
        {
            new APISignup(username, password, EmailAddress, SecurityKey, DeviceID) { ActionCallback = completeCallBack }.SendRequestToServer();
        }
        public void ThreadAPISignUpNewUser(string username, string password, string EmailAddress, string SecurityKey, string DeviceID, Action<FuncResult<bool>> completeCallBack)
        {
            MyThreadPool.QueueUserWorkItem(
                delegate ()
                {
                    APISignUpNewUser(username, password, EmailAddress, SecurityKey, DeviceID, completeCallBack);
                }
                );
        }
        public void APIGetPublishUrl(string folderpath, Action<FuncResult<string>> completeCallBack)
        {
            new APIGetPublishUrl(folderpath) { ActionCallback = completeCallBack }.SendRequestToServer();
        }
        public void ThreadAPIGetPublishUrl(string folderpath, Action<FuncResult<string>> completeCallBack)
        {
            MyThreadPool.QueueUserWorkItem(
                delegate ()
                {
                    APIGetPublishUrl(folderpath, completeCallBack);
                }
                );
        }
        /// <summary>
        /// Starts the customer-info request on the caller's thread; SyncAPIGetCustomerInfo is the
        /// blocking form.
        /// </summary>
        public void APIGetCustomerInfo(Action<FuncResult<bool>> completeCallBack)
        {
            new APIGetCustomerInfo() { ActionCallback = completeCallBack }.SendRequestToServer();
        }
        public void ThreadAPIGetCustomerInfo(Action<FuncResult<bool>> completeCallBack)
        {
            MyThreadPool.QueueUserWorkItem(
                delegate ()
                {
                    APIGetCustomerInfo(completeCallBack);
                }
                );
        }
        public void APIUpdateCustomerInfo(Action<FuncResult<bool>> completeCallBack)
        {
            new APIUpdateCustomerInfo() { ActionCallback = completeCallBack }.SendRequestToServer();
        }
        /// <summary>
        /// Blocks up to 10 seconds and returns the callback result's ObjValue, or false if the
        /// callback has not run by then.
        /// </summary>
        public bool SyncAPIGetCustomerInfo()
        {
            bool resultValue = false;
            // The event starts unset, and Set in the callback releases the WaitOne below.
            ManualResetEvent mre = new ManualResetEvent(false);
            new APIGetCustomerInfo()
            {
                ActionCallback = delegate (FuncResult<bool> exeResult)
                {
                    resultValue = exeResult.ObjValue;
                    mre.Set();
                }
            }.SendRequestToServer();
            // After a timeout the callback may still run and assign resultValue, but by then this
            // method has already returned its value.
            mre.WaitOne(10000);//10seconds
            return resultValue;
        }
        /// <summary>
        /// Sends the log-off request; the outcome arrives through completeCallBack.
        /// </summary>
        public void APILogOff(Action<FuncResult<bool>> completeCallBack)
        {
            new APILogOff() { ActionCallback = completeCallBack }.SendRequestToServer();
        }

        public void ThreadAPILogOff(Action<FuncResult<bool>> completeCallBack)
        {
            MyThreadPool.QueueUserWorkItem(
                delegate ()
                {
                    APILogOff(completeCallBack);
                }
                );
        }
        public void APIGetAccountBalance(Action<FuncResult<AccountBalance>> completeCallBack)
        {
            // Always passes true as the APIGetAccountBalance argument, which
            // SyncAPIGetAccountBalance lets the caller choose.
            new APIGetAccountBalance(true) { ActionCallback = completeCallBack }.SendRequestToServer();
        }
        /// <summary>
        /// Blocks up to 10 seconds on the storage-space request and returns its account data, or
        /// null if the callback has not run.
        /// </summary>
        public AccountBalance APIGetStorageSpace(string folderPath)
        {
            AccountBalance resultValue = null;
            ManualResetEvent mre = new ManualResetEvent(false);
            new APIGetStorageSpace(folderPath)
            {
                ActionCallback = delegate (FuncResult<AccountBalance> exeResult)
                {
                    resultValue = exeResult.ObjValue;
                    mre.Set();
                }
            }
                .SendRequestToServer();
            mre.WaitOne(10000);//10seconds
            return resultValue;
        }
        public void ThreadAPIGetAccountBalance(Action<FuncResult<AccountBalance>> completeCallBack)
        {
            MyThreadPool.QueueUserWorkItem(
                delegate ()
                {
                    APIGetAccountBalance(completeCallBack);
                }
                );
        }
        /// <summary>
        /// Same wait as APIGetStorageSpace: the callback's ObjValue, or null after 10 seconds.
        /// </summary>
        public AccountBalance SyncAPIGetAccountBalance(bool quickset)
        {
            AccountBalance resultValue = null;
            ManualResetEvent mre = new ManualResetEvent(false);
            new APIGetAccountBalance(quickset)
            {
                ActionCallback = delegate (FuncResult<AccountBalance> exeResult)
                {
                    resultValue = exeResult.ObjValue;
                    mre.Set();
                }
            }.SendRequestToServer();
            mre.WaitOne(10000);//10seconds
            return resultValue;
        }
        /// <summary>
        /// The item and sub-name go to one APINewEditFolder request for both creating and editing.
        /// </summary>
        public void APINewEditFolder(ObjItem item, string subName, Action<FuncResult<bool>> completeCallBack)
        {
            new APINewEditFolder(item, subName) { ActionCallback = completeCallBack }.SendRequestToServer();
        }
        public void ThreadAPINewEditFolder(ObjItem item, string subName, Action<FuncResult<bool>> completeCallBack)
        {
            MyThreadPool.QueueUserWorkItem(
                delegate ()
                {
                    APINewEditFolder(item, subName, completeCallBack);
                }
                );
        }
        /// <summary>
        /// Returns the whole FuncResult so callers see status and description. If no callback
        /// arrives within 10 seconds, they get the fresh FuncResult created here.
        /// </summary>
        public FuncResult<bool> SyncAPINewEditFolder(ObjItem item, string subName)
        {
            FuncResult<bool> resultValue = new FuncResult<bool>();
            ManualResetEvent mre = new ManualResetEvent(false);
            new APINewEditFolder(item, subName)
            {
                ActionCallback = delegate (FuncResult<bool> exeResult)
                {
                    resultValue = exeResult;
                    mre.Set();
                }
            }.SendRequestToServer();
            mre.WaitOne(10000);//10seconds
            return resultValue;
        }
        /// <summary>
        /// Passes path with the fixed arguments 2, false, 0 and 3000 to APIGetFileFolderList.
        /// </summary>
        public void APIGetFileFolderList(string path, bool isRefresh, Action<FuncResult<List<ObjItemBase>>> completeCallBack)
        {
            new APIGetFileFolderList(path, 2, false, 0, 3000) { ActionCallback = completeCallBack }.SendRequestToServer();
        }
        
        public void ThreadAPIGetFileFolderList(string path, bool isRefresh, Action<FuncResult<List<ObjItemBase>>> completeCallBack)
        {
            MyThreadPool.QueueUserWorkItem(
                delegate ()
                {
                    APIGetFileFolderList(path, isRefresh, completeCallBack);
                }
                );
        }

        /// <summary>
        /// Lists the root path "\" with the same fixed arguments as APIGetFileFolderList, and
        /// returns the list or null after a 10-second timeout.
        /// </summary>
        public List<ObjItemBase> SyncAPIGetFileFolderList(bool isRefresh)
        {
            List<ObjItemBase> resultValue = null;
            ManualResetEvent mre = new ManualResetEvent(false);
            new APIGetFileFolderList("\\", 2, false, 0, 3000)
            {
                ActionCallback = delegate (FuncResult<List<ObjItemBase>> exeResult)
                {
                    resultValue = exeResult.ObjValue;
                    mre.Set();
                }
            }.SendRequestToServer();
            mre.WaitOne(10000);//10seconds
            return resultValue;
        }

        /// <summary>
        /// Same as SyncAPIGetFileFolderList except that the second argument is 0 instead of 2.
        /// </summary>
        public List<ObjItemBase> SyncAPIGetCameraList(bool isRefresh)
        {
            List<ObjItemBase> resultValue = null;
            ManualResetEvent mre = new ManualResetEvent(false);
            new APIGetFileFolderList("\\", 0, false, 0, 3000)
            {
                ActionCallback = delegate (FuncResult<List<ObjItemBase>> exeResult)
                {
                    resultValue = exeResult.ObjValue;
                    mre.Set();
                }
            }.SendRequestToServer();
            mre.WaitOne(10000);//10seconds
            return resultValue;
        }
        /// <summary>
        /// Sends the name and version to APICheckVersion; the outcome arrives through
        /// completeCallBack.
        /// </summary>
        public void APICheckVersion(string name, string version, Action<FuncResult<bool>> completeCallBack)
        {
            new APICheckVersion(name, version) { ActionCallback = completeCallBack }.SendRequestToServer();
        }
        public void ThreadAPICheckVersion(string name, string version, Action<FuncResult<bool>> completeCallBack)
        {
            MyThreadPool.QueueUserWorkItem(
                delegate ()
                {
                    APICheckVersion(name, version, completeCallBack);
                }
                );
        }
        public void APIDeleteFolder(string path, bool isFolder, Action<FuncResult<bool>> completeCallBack)
        {
            // One APIDelete request serves both files and folders, chosen by isFolder.
            new APIDelete(path, isFolder) { ActionCallback = completeCallBack }.SendRequestToServer();
        }
        public void ThreadAPIDeleteFolder(string path, bool isFolder, Action<FuncResult<bool>> completeCallBack)
        {
            MyThreadPool.QueueUserWorkItem(
                delegate ()
                {
                    APIDeleteFolder(path, isFolder, completeCallBack);
                }
                );
        }

        
        /// <summary>
        /// Progress reports go to funcProgress and the final item to completeCallBack; isGallery
        /// defaults to false.
        /// </summary>
        public void APIDownloadFile(string shareID, ObjItem FileID, System.IO.Stream fileStream, string DownoadType, Action<ProgressInfo> funcProgress, Action<FuncResult<ObjItemBase>> completeCallBack, bool isGallery = false)
        {
            new APIDownloadFile(shareID, FileID, fileStream, DownoadType, funcProgress, isGallery) { ActionCallback = completeCallBack }.SendRequestToServer();
        }
        
        /// <summary>
        /// The cancellation token, stream and expected size are handed to APIDownloadModel as
        /// given.
        /// </summary>
        public void APIDownloadModel(string path, Stream fileStream, Action<ProgressInfo> funcProgress, bool downloadModel, long size, Action<FuncResult<ObjItemBase>> completeCallBack, CancellationToken clt)
        {
            new APIDownloadModel(path, fileStream, funcProgress, downloadModel, size, clt) { ActionCallback = completeCallBack }.SendRequestToServer();
        }
        
        public void APICheckStoreComments(string version, Action<FuncResult<bool>> completecallback)
        {
            new APICheckStoreComments(version) { ActionCallback = completecallback }.SendRequestToServer();
        }
        /// <summary>
        /// Forwards rating, comments, name, url and publish to APIPostComments in that order.
        /// </summary>
        public void APIPostComments(string rating, string comments, string name, string url, bool publish, Action<FuncResult<bool>> completecallback)
        {
            new APIPostComments(rating, comments, name, url, publish) { ActionCallback = completecallback }.SendRequestToServer();
        }
        public void APIDoneStoreComments(string parentpath, Action<FuncResult<bool>> completecallback)
        {
            new APIDoneStoreComments(parentpath) { ActionCallback = completecallback }.SendRequestToServer();
        }
        /// <summary>
        /// The customer object is passed along with the new password to APIChangePassword.
        /// </summary>
        public void APIChangePassword(string newpassword, ICustomers cust, Action<FuncResult<bool>> completeCallback)
        {
            new APIChangePassword(newpassword, cust) { ActionCallback = completeCallback }.SendRequestToServer();
        }
        public void ThreadAPIChangePassword(string newpassword, ICustomers cust, Action<FuncResult<bool>> completeCallBack)
        {
            MyThreadPool.QueueUserWorkItem(
                delegate ()
                {
                    APIChangePassword(newpassword, cust, completeCallBack);
                }
                );
        }
        public void APIPurchase(PurchaseInfo aReceipt, Action<FuncResult<bool>> completeCallBack)
        {
            // Both purchase overloads send the same fixed EnumStoreType value. The string overload
            // also forwards an optional amount, 0 by default.
            new APIPurchase(aReceipt, EnumStoreType.GoogleStore) { ActionCallback = completeCallBack }.SendRequestToServer();
        }
        public void APIPurchase(string aReceipt, Action<FuncResult<bool>> completeCallBack, double amount = 0)
        {
            new APIPurchase(aReceipt, EnumStoreType.GoogleStore, amount) { ActionCallback = completeCallBack }.SendRequestToServer();
        }
        //异步到synchronize调用
        public FuncResult<Sharedetails> SyncAPIGetsharedetails(long shareID)
        {
            // Blocking form that returns the full FuncResult. After a 10-second timeout the caller
            // gets this empty FuncResult instead.
            FuncResult<Sharedetails> resultValue = new FuncResult<Sharedetails>();
            ManualResetEvent mre = new ManualResetEvent(false);
            new APIGetsharedetails(shareID)
            {
                ActionCallback = delegate (FuncResult<Sharedetails> exeResult)
                {
                    resultValue = exeResult;
                    mre.Set();
                }
            }.SendRequestToServer();
            mre.WaitOne(10000);//10seconds
            return resultValue;
        }

        /// <summary>
        /// Blocks up to 10 seconds on deleting the share and returns its FuncResult, or the one
        /// created here on timeout.
        /// </summary>
        public FuncResult<DeleteShare> SyncAPIDeleteShare(long shareID)
        {
            FuncResult<DeleteShare> resultValue = new FuncResult<DeleteShare>();
            ManualResetEvent mre = new ManualResetEvent(false);
            new APIDeleteShare(shareID)
            {
                ActionCallback = delegate (FuncResult<DeleteShare> exeResult)
                {
                    resultValue = exeResult;
                    mre.Set();
                }
            }.SendRequestToServer();
            mre.WaitOne(10000);//10seconds
            return resultValue;
        }


        /// <summary>
        /// Does not block: the result arrives through completecallback. APIGetShareListDetail below
        /// is the blocking form.
        /// </summary>
        public void SyncAPIGetShareListDetail(string parentpath, Action<FuncResult<List<ShareListDetail>>> completecallback)
        {
            new APIGetShareListDetail(parentpath) { ActionCallback = completecallback }.SendRequestToServer();
        }

        /// <summary>
        /// Blocks up to 10 seconds and returns the full FuncResult of the full-text-search check.
        /// </summary>
        public FuncResult<bool> CheckShareUserSupportFullTextSearch(string path)
        {
            FuncResult<bool> resultValue = new FuncResult<bool>();
            ManualResetEvent mre = new ManualResetEvent(false);
            new APICheckShareUserSupportFullTextSearch(path)
            {
                ActionCallback = delegate (FuncResult<bool> exeResult)
                {
                    resultValue = exeResult;
                    mre.Set();
                }
            }.SendRequestToServer();
            mre.WaitOne(10000);//10seconds
            return resultValue;
        }

        /// <summary>
        /// Credentials go on the request only when user name, password and session ID are all
        /// non-empty; otherwise CurrentUser is left untouched.
        /// </summary>
        public FuncResult<ShareListDetail> APIGetShareMoreInfo(long shareID, string userName, string password, string sessionID)
        {
            FuncResult<ShareListDetail> resultValue = new FuncResult<ShareListDetail>();
            ManualResetEvent mre = new ManualResetEvent(false);
            APIBase<ShareListDetail> t = new APIGetShareMoreInfo(shareID);
            if (!string.IsNullOrEmpty(userName) && !string.IsNullOrEmpty(password) && !string.IsNullOrEmpty(sessionID))
            {
                t.CurrentUser = new Customers();
                t.CurrentUser.Username = userName;
                t.CurrentUser.Password = password;
                t.CurrentUser.SesID = sessionID;
            }
            t.ActionCallback =
                delegate (FuncResult<ShareListDetail> exeResult)
                {
                    resultValue = exeResult;
                    mre.Set();
                };
            t.SendRequestToServer();
            mre.WaitOne(10000);//10seconds
            return resultValue;
        }

        /// <summary>
        /// Same as APIGetShareMoreInfo without explicit credentials, with the same 10-second limit.
        /// </summary>
        public FuncResult<ShareListDetail> APIGetShareMoreInfoEx(long shareID)
        {
            FuncResult<ShareListDetail> resultValue = new FuncResult<ShareListDetail>();
            ManualResetEvent mre = new ManualResetEvent(false);
            new APIGetShareMoreInfo(shareID)
            {
                ActionCallback = delegate (FuncResult<ShareListDetail> exeResult)
                {
                    resultValue = exeResult;
                    mre.Set();
                }
            }
                .SendRequestToServer();
            mre.WaitOne(10000);//10seconds
            return resultValue;
        }

        /// <summary>
        /// Waits with no time limit, so the calling thread stays blocked until the callback runs.
        /// Every method from here through EditShare waits this way, except APIGetShareListDetail.
        /// </summary>
        public FuncResult<string> CreateFileDropBox(string path)
        {
            FuncResult<string> fRet = new FuncResult<string>();
            ManualResetEvent mre = new ManualResetEvent(false);
            new APICreateFileDropBox(path)
            {
                ActionCallback = delegate (FuncResult<string> frt)
                            {
                                fRet = frt;
                                mre.Set();
                            }
            }
                .SendRequestToServer();
            mre.WaitOne();
            return fRet;
        }

        /// <summary>
        /// Blocks without a time limit until the link-creation callback supplies the share details.
        /// </summary>
        public FuncResult<ShareListDetail> CreateALink(string path)
        {
            FuncResult<ShareListDetail> fRet = new FuncResult<ShareListDetail>();
            ManualResetEvent mre = new ManualResetEvent(false);
            new APICreateALink(path)
            {
                ActionCallback = delegate (FuncResult<ShareListDetail> frt)
                            {
                                fRet = frt;
                                mre.Set();
                            }
            }
                .SendRequestToServer();
            mre.WaitOne();
            return fRet;
        }

        /// <summary>
        /// Blocks without a time limit until the drop-box path list for parentPath and customerID
        /// arrives.
        /// </summary>
        public FuncResult<List<DropBoxPathInfo>> GetDropBoxPathList(string parentPath, long customerID)
        {
            FuncResult<List<DropBoxPathInfo>> result = new FuncResult<List<DropBoxPathInfo>>();
            ManualResetEvent mre = new ManualResetEvent(false);
            new APIGetDropBoxPathList(parentPath, customerID)
            {
                ActionCallback = delegate (FuncResult<List<DropBoxPathInfo>> ret)
                {
                    result = ret;
                    mre.Set();
                }
            }
                .SendRequestToServer();
            mre.WaitOne();
            return result;
        }

        /// <summary>
        /// Blocks without a time limit until the file-detail callback runs.
        /// </summary>
        public FuncResult<ObjItemBase> GetFileDetail(string path)
        {
            FuncResult<ObjItemBase> result = new FuncResult<ObjItemBase>();
            ManualResetEvent mre = new ManualResetEvent(false);
            new APIGetFileDetail(path)
            {
                ActionCallback = delegate (FuncResult<ObjItemBase> re)
                {
                    result = re;
                    mre.Set();
                }
            }
                .SendRequestToServer();
            mre.WaitOne();
            return result;
        }

        public FuncResult<ObjItemBase> GetFolderDetail(string path)
        {
            FuncResult<ObjItemBase> result = new FuncResult<ObjItemBase>();
            ManualResetEvent mre = new ManualResetEvent(false);
            // APIGetFolderDetail calls ActionCallback on every outcome of its EndRequestToServer,
            // so this unlimited wait ends once a reply or a transport failure has been handled.
            new APIGetFolderDetail(path)
            {
                ActionCallback = delegate (FuncResult<ObjItemBase> re)
                {
                    result = re;
                    mre.Set();
                }
            }
                .SendRequestToServer();
            mre.WaitOne();
            return result;
        }

        /// <summary>
        /// Blocking counterpart of SyncAPIGetShareListDetail, with a 10-second limit.
        /// </summary>
        public FuncResult<List<ShareListDetail>> APIGetShareListDetail(string path)
        {
            FuncResult<List<TALRORO.WindowsPhoneDataEntities.MOD.ShareListDetail>> resultValue = new FuncResult<List<ShareListDetail>>();
            ManualResetEvent mre = new ManualResetEvent(false);
            new APIGetShareListDetail(path)
            {
                ActionCallback = delegate (FuncResult<List<ShareListDetail>> exeResult)
                {
                    resultValue = exeResult;
                    mre.Set();
                }
            }.SendRequestToServer();
            mre.WaitOne(10000);//10seconds
            return resultValue;
        }

        /// <summary>
        /// Blocks without a time limit until the member list for the given session ID arrives.
        /// </summary>
        public FuncResult<List<GroupMemberInfo>> APIGetGroupMemberList(string sessionID)
        {
            ManualResetEvent mre = new ManualResetEvent(false);
            FuncResult<List<GroupMemberInfo>> result = new FuncResult<List<GroupMemberInfo>>();
            new APIGetGroupMembers(sessionID)
            {
                ActionCallback = delegate (FuncResult<List<GroupMemberInfo>> ret)
            {
                result = ret;
                mre.Set();
            }
            }
            .SendRequestToServer();
            mre.WaitOne();
            return result;
        }

        /// <summary>
        /// Blocks without a time limit until the contact groups arrive.
        /// </summary>
        public FuncResult<List<ContactGroupInfo>> APIGetContactsGroupNames()
        {
            ManualResetEvent mre = new ManualResetEvent(false);
            FuncResult<List<ContactGroupInfo>> result = new FuncResult<List<ContactGroupInfo>>();
            new APIGetContactsGroup()
            {
                ActionCallback = delegate (FuncResult<List<ContactGroupInfo>> ret)
            {
                result = ret;
                mre.Set();
            }
            }
            .SendRequestToServer();
            mre.WaitOne();
            return result;
        }

        /// <summary>
        /// Blocks without a time limit until the contacts of groupID arrive.
        /// </summary>
        public FuncResult<List<ContactInfo>> GetContactsByGroup(long groupID)
        {
            ManualResetEvent mre = new ManualResetEvent(false);
            FuncResult<List<ContactInfo>> result = new FuncResult<List<ContactInfo>>();
            new APIGetContactsByGroup(groupID)
            {
                ActionCallback = delegate (FuncResult<List<ContactInfo>> ret)
            {
                result = ret;
                mre.Set();
            }
            }
            .SendRequestToServer();
            mre.WaitOne();
            return result;
        }


        /// <summary>
        /// Uses API_EditShare, which is not the APIEditShare request behind SyncAPIGetEditshare,
        /// and returns its int result.
        /// </summary>
        public FuncResult<int> EditShare(ShareListDetail shareListDetail)
        {
            ManualResetEvent mre = new ManualResetEvent(false);
            FuncResult<int> result = new FuncResult<int>();
            new API_EditShare(shareListDetail)
            {
                ActionCallback = delegate (FuncResult<int> ret)
            {
                result = ret;
                mre.Set();
            }
            }
            .SendRequestToServer();
            mre.WaitOne();
            return result;
        }

        #region Account

        /// <summary>
        /// Starts the camera-plan request on the caller's thread with the given camera type.
        /// </summary>
        public void APIGetAccountBalance4Camera(EnumCameraType cameratype, Action<FuncResult<AccountBalance4Camera>> completeCallBack)
        {
            new APIGetAccountBalance4Camera(cameratype) { ActionCallback = completeCallBack }.SendRequestToServer();
        }
        public void ThreadAPIGetAccountBalance4Camera(EnumCameraType cameratype, Action<FuncResult<AccountBalance4Camera>> completeCallBack)
        {
            MyThreadPool.QueueUserWorkItem(
                delegate ()
                {
                    APIGetAccountBalance4Camera(cameratype, completeCallBack);
                }
                );
        }
        /// <summary>
        /// Defaults to CameraType_None. After a 10-second timeout it returns the empty FuncResult
        /// created here.
        /// </summary>
        public FuncResult<AccountBalance4Camera> SyncAPIGetAccountBalance4Camera(EnumCameraType cameratype = EnumCameraType.CameraType_None)
        {
            FuncResult<AccountBalance4Camera> account = new FuncResult<AccountBalance4Camera>();
            ManualResetEvent mre = new ManualResetEvent(false);
            new APIGetAccountBalance4Camera(cameratype)
            {
                ActionCallback = delegate (FuncResult<AccountBalance4Camera> result)
                {
                    account = result;
                    mre.Set();
                }
            }.SendRequestToServer();
            mre.WaitOne(10000);
            return account;
        }


        #endregion


        #region camera

        public void APIUploadFilesToDropbox(string appName, string parentpath, List<UploadFileInfo> files, Action<ProgressInfo> funcProgress, bool isOverwrite, Action<FuncResult<long>> completeCallback)
        {
            new APIUploadFilesToDropbox(appName, parentpath, files, null, isOverwrite) { ActionCallback = completeCallback }.SendRequestToServer();//ignore funcProgress for temp
        }
        public void ThreadAPIUploadFilesToDropbox(string appName, string parentpath, List<UploadFileInfo> files, Action<ProgressInfo> funcProgress, bool isOverwrite, Action<FuncResult<long>> completeCallback)
        {
            MyThreadPool.QueueUserWorkItem(
                delegate ()
                {
                    APIUploadFilesToDropbox(appName, parentpath, files, null, isOverwrite, completeCallback);//ignore funcProgress for temp
                }
                );
        }
        /// <summary>
        /// Queues APIGetCameraLicenses; the licence list arrives through completeCallBack.
        /// </summary>
        public void ThreadAPIGetCameraLicenses(int returntype, string output, Action<FuncResult<List<CameraLicenses>>> completeCallBack)
        {
            MyThreadPool.QueueUserWorkItem(
                delegate ()
                {
                    APIGetCameraLicenses(returntype, output, completeCallBack);
                }
                );
        }
        public void APIGetCameraLicenses(int returntype, string output, Action<FuncResult<List<CameraLicenses>>> completeCallBack)
        {
            new APIGetCameraLicenses(returntype, output) { ActionCallback = completeCallBack }.SendRequestToServer();
        }
        /// <summary>
        /// The four live-streaming URLs go to the request in order 1 to 4, after key, name, host
        /// and hardware ID.
        /// </summary>
        public void APIAllocateLicense(string CameraLicenseKey, string CameraName, string liveviewHost, string HardWareID,
            string LiveStreamingURL1, string LiveStreamingURL2, string LiveStreamingURL3, string LiveStreamingURL4,
            Action<FuncResult<bool>> completeCallback)
        {
            new APIAllocateLicense(CameraLicenseKey, CameraName, liveviewHost, HardWareID,
            LiveStreamingURL1, LiveStreamingURL2, LiveStreamingURL3, LiveStreamingURL4) { ActionCallback = completeCallback }.SendRequestToServer();
        }
        public void ThreadAPIAllocateLicense(string CameraLicenseKey, string CameraName, string liveviewHost, string HardWareID,
            string LiveStreamingURL1, string LiveStreamingURL2, string LiveStreamingURL3, string LiveStreamingURL4,
            Action<FuncResult<bool>> completeCallback)
        {
            MyThreadPool.QueueUserWorkItem(
                delegate ()
                {
                    APIAllocateLicense(CameraLicenseKey, CameraName, liveviewHost, HardWareID,
            LiveStreamingURL1, LiveStreamingURL2, LiveStreamingURL3, LiveStreamingURL4, completeCallback);
                }
                );
        }
        /// <summary>
        /// Releases a licence by key and camera name; the outcome arrives through completeCallback.
        /// </summary>
        public void APIDeallocateLicense(string cameraLicenseKey, string cameraName, Action<FuncResult<bool>> completeCallback)
        {
            new APIDeallocateLicense(cameraLicenseKey, cameraName) { ActionCallback = completeCallback }.SendRequestToServer();
        }
        public void ThreadAPIDeallocateLicense(string cameraLicenseKey, string cameraName, Action<FuncResult<bool>> completeCallback)
        {
            MyThreadPool.QueueUserWorkItem(
                delegate ()
                {
                    APIDeallocateLicense(cameraLicenseKey, cameraName, completeCallback);
                }
                );
        }
        /// <summary>
        /// Blocks up to 10 seconds and returns the category FuncResult, or the one created here on
        /// timeout.
        /// </summary>
        public FuncResult<Category> SyncAPIGetCategoryID()
        {
            FuncResult<Category> resultValue = new FuncResult<Category>();
            ManualResetEvent mre = new ManualResetEvent(false);
            new APIGetCategoryID()
            {
                ActionCallback = delegate (FuncResult<Category> exeResult)
                {
                    resultValue = exeResult;
                    mre.Set();
                }
            }.SendRequestToServer();
            mre.WaitOne(10000);//10seconds
            return resultValue;
        }

        /// <summary>
        /// Issues APIGetCameraProperty for the path. Its EndRequestToServer invokes
        /// completecallback on every outcome, including failures.
        /// </summary>
        public void APIGetCamera(string parentpath, Action<FuncResult<CameraProperty>> completecallback)
        {
            new APIGetCameraProperty(parentpath) { ActionCallback = completecallback }.SendRequestToServer();
        }

        /// <summary>
        /// Blocks up to 10 seconds on APIEditShare for the path.
        /// </summary>
        public FuncResult<EditShare> SyncAPIGetEditshare(string path)
        {
            FuncResult<EditShare> resultValue = new FuncResult<EditShare>();
            ManualResetEvent mre = new ManualResetEvent(false);
            new APIEditShare(path)
            {
                ActionCallback = delegate (FuncResult<EditShare> exeResult)
                {
                    resultValue = exeResult;
                    mre.Set();
                }
            }.SendRequestToServer();
            mre.WaitOne(10000);//10seconds
            return resultValue;
        }

        public void APISendEmail(string mailto, string subject, string body, Action<FuncResult<bool>> completeCallback)
        {
            // The plain form sends an empty user email; APIDTASendEmail lets the caller supply
            // one.
            new APISendEmail(mailto, subject, body, "") { ActionCallback = completeCallback }.SendRequestToServer();
        }

        /// <summary>
        /// Unlike the drop-box upload above, this forwards funcProgress to the request.
        /// </summary>
        public void APIUpload(string parentpath, List<UploadFileInfo> files, Action<ProgressInfo> funcProgress, bool isOverwrite, Action<FuncResult<long>> completeCallback)
        {
            new APIUpload(parentpath, files, funcProgress, isOverwrite) { ActionCallback = completeCallback }.SendRequestToServer();
        }
        public void ThreadAPIUpload(string parentpath, List<UploadFileInfo> files, Action<ProgressInfo> funcProgress, bool isOverwrite, Action<FuncResult<long>> completeCallback)
        {
            MyThreadPool.QueueUserWorkItem(
                delegate ()
                {
                    APIUpload(parentpath, files, funcProgress, isOverwrite, completeCallback);
                }
                );
        }
        public void ThreadAPISendEmail(string mailto, string subject, string body, Action<FuncResult<bool>> completeCallback)
        {
            MyThreadPool.QueueUserWorkItem(
                delegate ()
                {
                    APISendEmail(mailto, subject, body, completeCallback);
                }
                );
        }
        public void ThreadAPIDTASendEmail(string mailto, string subject, string body, string userEmail, Action<FuncResult<bool>> completeCallback)
        {
            MyThreadPool.QueueUserWorkItem(
                delegate ()
                {
                    APIDTASendEmail(mailto, subject, body, userEmail, completeCallback);
                }
                );
        }
        public void APIDTASendEmail(string mailto, string subject, string body, string userEmail, Action<FuncResult<bool>> completeCallback)
        {
            new APISendEmail(mailto, subject, body, userEmail) { ActionCallback = completeCallback }.SendRequestToServer();
        }
        public void APIGetPublishCameraURL(string folderpath, Action<FuncResult<PublishURL>> completeCallBack)
        {
            new APIGetPublishCameraURL(folderpath) { ActionCallback = completeCallBack }.SendRequestToServer();
        }

        #endregion

        #region setting
        /// <summary>
        /// Waits up to 100 seconds (10000 * 10 ms), the longest limit here. The timestamped log
        /// lines before the send, in the callback and after the wait show how long the round trip
        /// took.
        /// </summary>
        public FuncResult<UrlSettings> SyncAPIGetSettings()
        {
            FuncResult<UrlSettings> resultValue = new FuncResult<UrlSettings>();
            ManualResetEvent mre = new ManualResetEvent(false);
            APIGetSettings t = new APIGetSettings();
            t.ActionCallback =
                delegate (FuncResult<UrlSettings> exeResult)
                {
                    LogUtil.LogInfo(DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss.fff") + " calling SyncAPIGetSettings().ActionCallback()");
                    resultValue = exeResult;
                    mre.Set();
                };
            LogUtil.LogInfo(DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss.fff") + " before SyncAPIGetSettings().SendRequestToServer()");
            t.SendRequestToServer();
            mre.WaitOne(10000 * 10);
            LogUtil.LogInfo(DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss.fff") + " after SyncAPIGetSettings().WaitOne()");

            return resultValue;
        }

        public FuncResult<bool> SyncAPIRedirect()
        {
            FuncResult<bool> resultValue = new FuncResult<bool>();
            ManualResetEvent mre = new ManualResetEvent(false);
            new APIRedirect()
            {
                ActionCallback = delegate (FuncResult<bool> exeResult)
                {
                    resultValue = exeResult;
                    mre.Set();
                }
            }.SendRequestToServer();
            // Waits up to 30 seconds (10000 * 3 ms) before returning the FuncResult it holds.
            mre.WaitOne(10000 * 3);
            return resultValue;
        }

        #endregion
        #region playclips

        public void APIGetCameraList(string parentpath, Action<FuncResult<List<ObjItem>>> completecallback)
        {
            new APIGetCameras(parentpath) { ActionCallback = completecallback }.SendRequestToServer();
        }
        public void APIGetCameraShare2MeList(string parentpath, Action<FuncResult<List<ObjItem>>> completecallback)
        {
            // Passes page 1 and false as the last argument; APIGetPublishedCamerasList passes the
            // caller's page and true.
            new APIGetCameraShare2Me(parentpath, 1, false) { ActionCallback = completecallback }.SendRequestToServer();
        }
        public void APIGetPublishedCamerasList(string parentpath, int page, Action<FuncResult<List<ObjItem>>> completecallback)
        {
            new APIGetCameraShare2Me(parentpath, page, true) { ActionCallback = completecallback }.SendRequestToServer();
        }
        public void APIGetPublishedClipsList(bool publisclip, Action<FuncResult<List<ObjItem>>> completecallback)
        {
            // Uses the single-argument APIGetCameraShare2Me constructor with the caller's flag.
            new APIGetCameraShare2Me(publisclip) { ActionCallback = completecallback }.SendRequestToServer();
        }
        #endregion
    }
}
