/*
 * Holds the server-relative paths of the service's endpoints as string members, for callers that
 * build request URLs. The first group are const, whose values are copied into calling assemblies
 * when those are compiled. The rest are static readonly fields, read from this assembly at run
 * time. The class holds nothing else and has no behaviour.
 */
namespace TALRORO.APILibrary.API
{
	/// <summary>
	/// All members are static, so callers read them through the class name.
	/// </summary>
	public class APIURLsPool
	{
		public const string API_ComparePassword = "/api/secure/comparepassword.aspx";

		/// <summary>
		/// Lies under /file rather than /api, like the download paths further down.
		/// </summary>
		public const string API_EncryptionWeb = "/file/EncryptionForClient.aspx";

		public const string API_GetCameras = "/api/camera/getcameras.aspx";

		/// <summary>
		/// Same path as API_GetPrivateKey below apart from letter case.
		/// </summary>
		public const string API_GetPrivatekey = "/api/camera/GetEncryptionKey.aspx";

        public const string API_GetSettings = "/API/Camera/Settings.aspx";

        public const string API_GetZipPackageUrl = "/API/camera/GetSetTime.aspx";

		public const string API_MessageCenter = "/Secure/Camera/MsgListFormobile.aspx";

		public const string API_Purchase4Metro = "/api/secure/purchaseonwin8.aspx";

		public const string API_ReadMessage = "/api/camera/ReadMessage.aspx";

		public const string API_RegisterDevice = "/api/secure/registerdevice.aspx";

		public const string API_SecurePassword = "/secure/UpdateSecurePassword.aspx";

		/// <summary>
		/// Same path as API_FeedBack apart from letter case.
		/// </summary>
		public const string API_SendEmail = "/api/msg/sendemail.aspx";

		public const string API_ViewCamera = "/api/camera/visitonlineplayer.aspx";

		/// <summary>
		/// Points to the .ashx handler; API_GetCameraThumbnail further down points to the .aspx
		/// page of the same name.
		/// </summary>
		public const string GetCameraThumbnailUrl = "/API/Camera/GetCameraThumbnail.ashx";

        /// <summary>
        /// From here on the members are static readonly, so changing a value needs only this
        /// assembly rebuilt, not its callers.
        /// </summary>
        public static readonly string API_Copy = "/API/file/Copy.aspx";

		public static readonly string API_CreatNewUser = "/API/secure/createuser.aspx";

		public static readonly string API_Delete = "/API/file/deletepaths.aspx";

        /// <summary>
        /// Already carries a query string, so further parameters must be joined with an ampersand
        /// rather than a question mark.
        /// </summary>
        public static readonly string API_DownLoadFile = "/file/df.aspx?outputErrorInHeader=true";

        /// <summary>
        /// Continues past the .aspx page with further path segments.
        /// </summary>
        public static readonly string API_DownLoadModel = "/file/df.aspx/publish/wellano/selnetorSoftware/AIModels";

        public static string API_FogotPassword = "/secure/forgotpassword.aspx";

		public static readonly string API_FeedBack = "/API/msg/sendemail.aspx";

		public static readonly string API_GetAccountBalance = "/API/secure/AccountBalance.aspx";
        
        public static readonly string API_GetAccountBalance4Camera = "/API/Camera/GetCameraAccountBalanceForMobile.aspx";

		public static readonly string API_GetCustomerInfo = "/API/secure/CustomerInfo.aspx";

		public static readonly string API_GetFileDetail = "/API/file/getfiledetail.aspx";

		public static readonly string API_GetFileFolderList = "/API/file/GetFolderFileList.aspx";

		public static readonly string API_GetFolderDetail = "/API/file/getfolderdetail.aspx";

		public static readonly string API_GetLandingPageUrl = "/API/Group/GetLandingPage.aspx";

        /// <summary>
        /// API_Publish below names the same page, differing only in letter case.
        /// </summary>
        public static readonly string API_GetPublishUrl = "/API/share/GetPublishURL.aspx";

        public static readonly string API_GetPrivateKey = "/API/Camera/GetEncryptionKey.aspx";

        /// <summary>
        /// Same path as API_GetShareListDetail apart from letter case.
        /// </summary>
        public static readonly string API_GetShareList = "/API/Share/getsharelistdetail.aspx";

		public static readonly string API_Group_Account = "/API/group/GroupAccount.aspx";

		public static readonly string API_Group_AllocateDownloadbytes = "/API/group/AssignDownload.aspx";

		public static readonly string API_Group_AllocateStorage = "/API/group/AllocateSpace.aspx";

		public static readonly string API_Group_AuthenticationSettings = "/api/group/AuthenticationSettings.aspx";

		public static readonly string API_Group_CreateUser = "/API/group/CreateSubUser.aspx";

		public static readonly string API_Group_DeleteUsers = "/API/group/DeleteFromGroup.aspx";

        public static readonly string API_Group_EnableSSO = "/API/Group/EnableSSO.aspx";

		public static readonly string API_Group_GetUsers = "/API/group/GroupMemberList.aspx";

		public static readonly string API_Group_UpdateAuthenticationSettings = "/api/group/UpdateAuthenticationSettings.aspx";

		public static readonly string API_Logon = "/API/Secure/APILogon.aspx";

		public static readonly string API_NewEditFile = "/API/file/EditFile.aspx";

		public static readonly string API_NewEditFolder = "/API/file/neweditfolder.aspx";

		public static readonly string API_Publish = "/Api/share/GetPublishUrl.aspx";

		public static readonly string API_Purchase = "/API/Secure/PurchaseOnWPStore.aspx";

		public static readonly string API_Redirect = "/API/redirect.aspx";

		/// <summary>
		/// API_SearchFileURL further down is this path with a trailing question mark.
		/// </summary>
		public static readonly string API_Search = "/API/file/Search.aspx";

		/// <summary>
		/// Same page as API_GetEditShare apart from letter case.
		/// </summary>
		public static readonly string API_Share = "/API/share/EditShare.aspx";

		public static readonly string API_UpdateCustInfo = "/API/Secure/APIUpdateCustInfo.aspx";

		public static readonly string API_Upload = "/API/file/Upload.aspx";

        public static readonly string API_Uploadtodropbox = "/API/file/Upload_dropbox.aspx";

        public static readonly string API_CheckVersion = "/API/CheckVersion.aspx";

        public static readonly string API_GetCameraLicenses = "/api/camera/GetCameraLicenses.aspx";

        public static readonly string API_AddLicense = "/api/camera/AddLicense.aspx";

        public static readonly string API_AllocateLicense = "/api/camera/AllocateLicense.aspx";

        public static readonly string API_DeallocateLicense = "/api/camera/DeallocateLicense.aspx";

        public static readonly string API_GetCameraProperty = "/api/camera/GetCameraProperty.aspx";

        public static readonly string API_CFTP_BundledService = "/Camera/BundledSolution.aspx";
        
        public static readonly string API_OrderbyPreDefined = "/api/camera/OrderbyPreDefined.aspx";

		public static readonly string API_VerifyDevice = "/api/secure/VerifyDevice.aspx";

        public static readonly string API_UpdateSoftWare = "/api/file/setting.aspx";
        
        public static readonly string API_RecordEventToWellaNo = "/api/secure/LogClientAction.aspx";

        public static readonly string API_GetCategoryID = "/api/share/getgallerycatalog.aspx";

        public static readonly string API_Getsharedetails = "/api/share/getsharedetails.aspx";

        public static readonly string API_GetEditShare = "/api/Share/EditShare.aspx";

        public static readonly string API_GetShareListDetail = "/api/Share/GetShareListDetail.aspx";

        /// <summary>
        /// Ends with a slash, so a caller appends a further path segment.
        /// </summary>
        public static readonly string API_GetPublicURL = "/selnetor/publish/camera.aspx/";

        /// <summary>
        /// Ends with a question mark, so a caller appends the query string directly.
        /// </summary>
        public static readonly string API_GetEmbeddedHtml = "/Camera/Cameraplayer.aspx?";

        public static readonly string API_GetDeleteShare = "/api/Share/DeleteShare.aspx";

        public static readonly string API_GetShareURL = "/Camera/CameraPlayer.aspx/";

        public static readonly string API_LockUnlockFile = "/api/file/LockUnlockFile.aspx";

        public static readonly string API_GetLockPathList = "/api/file/LockList.aspx";

        /// <summary>
        /// Ends with a question mark; the caller supplies the query string.
        /// </summary>
        public static readonly string API_QueryLocksByClientApp = "/api/file/QueryLocksByClientApp.aspx?";

        public static readonly string API_GetTimeLine = "/api/camera/GetTimeLine.aspx";

        public static readonly string API_GetCameraThumbnail = "/api/Camera/GetCameraThumbnail.aspx";

		public static readonly string APIGetAvailableSpace = "/api/secure/GetAvailableSpace.aspx";

		public static readonly string APIEditCamera = "/api/camera/editcamera.aspx";

		/// <summary>
		/// Ends with a question mark, like the other paths that take their query string from the
		/// caller.
		/// </summary>
		public static readonly string API_CloudLog = "/api/secure/cloudlog.aspx?";

        public static readonly string API_EditSubUser = "/api/group/EditSubUser.aspx";

        public static readonly string API_GetDropBoxPathList = "/api/file/getdropboxlist.aspx";
        
        public static readonly string API_CheckStoreComments = "/api/appStore/CheckStoreComments.aspx";

		public static readonly string API_DoneStoreComments = "/api/appStore/DoneStoreComments.aspx";

		public static readonly string API_PostComments = "/api/appstore/postcomments.aspx";

        public static readonly string API_UpdatePassword = "/api/secure/updatepassword.aspx";

        public static readonly string API_UpdateDeviceInfo = "/api/DRD/UpdateDeviceInfo.aspx";

        public static readonly string API_UpdateCust = "/api/secure/UpdateCustInfo.aspx";

        public static readonly string API_SSOLogonPublicProvider = "/api/secure/SSOlogonPublicProvider.aspx";

        public static readonly string APIGetDeviceAuthCode = "/api/DRD/GetDeviceAuthCode.aspx";

        public static readonly string API_SearchFileURL = "/api/File/Search.aspx?";

        public static readonly string API_VerfiyDevicePermission = "/api/drd/VerfiyDevicePermission.aspx";

        /// <summary>
        /// API_Group_GetUsers names the same page apart from letter case; this one ends with a
        /// question mark for an appended query string.
        /// </summary>
        public static readonly string API_GetGroupMemberListURL = "/api/group/GroupMemberList.aspx?";

        public static readonly string API_SendDRDEventToServer = "/api/drd/event/LogEvent.aspx";

        public static readonly string API_GetContactsGroupURL = "/api/contact/GetContactGroups.aspx";

        public static readonly string API_GetContactsURL = "/api/contact/getcontacts.aspx";

        public static readonly string API_GetShareMoreInfoURL = "/api/Share/GetShareMoreInfo.aspx";

        public static readonly string API_ShareUserFullTextSearchURL = "/api/file/isfulltextindexed.aspx";

        public static readonly string API_GetFileDropBoxURL = "/api/file/GetDropboxURL.aspx";

        public static readonly string API_GetALinkURL = "/api/share/GetALink.aspx";

        public static readonly string API_GetStorageSpaceURL = "/api/secure/storagespace.aspx";
    }
}
