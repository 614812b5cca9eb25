/*
 * Fetches the folders and files under a parent path and returns them as ObjItemBase items. The
 * constructors set the fetch method, depth, count limit, a last-modified time, whether the
 * folder's own entry is kept, and a share permission. SendRequestToServer turns these into query
 * parameters and records the start time. GetCustStream wraps the response stream in a
 * StreamBridge. EndRequestToServer logs slow calls and maps RETURN_STATUS; on "0" with a live
 * session it calls GetValueFromServer, which builds the list from numbered RETURN_OBJ* entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TALRORO.Common;
using System.IO;
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.Common.Util;
using System.Diagnostics;

namespace TALRORO.APILibrary.API
{
	/// <summary>
	/// get folder and file list
	/// </summary>
	public class APIGetFileFolderList : APIBase<List<ObjItemBase>>
	{
		private string fullURL = "";
		private string mParentpath;
		private int Recursive;
		private bool GetMoreLevel = false;
		private int fetchMethod = (int)FileFolderListFetchMethod.ParentFolder;
		//default to fetch the first 3000 folders and files for the folder requested
		private int FetchNumber = 3000;
		/// <summary>
		/// MinValue means no lastModifyTimeInUTC parameter is sent. The constructors'
		/// default(DateTime) equals MinValue, so leaving the argument out omits the parameter.
		/// </summary>
		DateTime LastModifyTimeUTC = DateTime.MinValue;
		bool _returnParentFolder = false;
		/// <summary>
		/// Sent as perm only when above zero.
		/// </summary>
		float _sharePerm = 0;

		DateTime dtReqStart = DateTime.Now;

		public APIGetFileFolderList(string parentpath,int _fetchMethod = (int)FileFolderListFetchMethod.ParentFolder, bool getMoreLevel = false, int recursive=0 ,int fetchNumber = 3000)
		{
			this.mParentpath = parentpath;
			this.fetchMethod = _fetchMethod;
			this.GetMoreLevel = getMoreLevel;
			this.Recursive = recursive;
			this.FetchNumber = fetchNumber;
		}
		public APIGetFileFolderList(string parentpath, int _fetchMethod = (int)FileFolderListFetchMethod.ParentFolder, bool getMoreLevel = false, int recursive=0 ,int fetchNumber = 3000, DateTime lastModifyTimeInUTC = default(DateTime), bool returnParentFolder = false, float sharePerm = 0)
		{
			this.mParentpath = parentpath;
			this.fetchMethod = _fetchMethod;
			this.GetMoreLevel = getMoreLevel;
			this.Recursive = recursive;
			this.FetchNumber = fetchNumber;
			LastModifyTimeUTC = lastModifyTimeInUTC;
			_returnParentFolder = returnParentFolder;
			_sharePerm = sharePerm;
		}
		/// <summary>
		/// This constructor leaves GetMoreLevel false and FetchNumber at 3000, so no recursive or
		/// fetchNumber parameters are sent.
		/// </summary>
		public APIGetFileFolderList(string parentpath, int _fetchMethod = (int)FileFolderListFetchMethod.ParentFolder,DateTime lastModifyTimeInUTC = default(DateTime))
		{
			this.mParentpath = parentpath;
			this.fetchMethod = _fetchMethod;
			LastModifyTimeUTC = lastModifyTimeInUTC;
		}

		public override void SendRequestToServer()
		{
			//get the full url
			string url = base.GetBaseUrlWithSessionID(APIURLsPool.API_GetFileFolderList);
			// fetchMethod goes out as the enum's integer value, not its name.
			string param = string.Format("parentpath={0}&fetchMethod=" + fetchMethod.ToString(), UriUtil.EscapeDataString(mParentpath));
			url = url + "&" + param;
			param = "1=1";
			//more levels
			if (GetMoreLevel)
			{
				param = string.Format("&recursive={0}&fetchNumber={1}", Recursive, this.FetchNumber);
			}
			// Formatted as MM/dd/yyyy HH:mm:ss with the invariant culture, so month-before-day
			// order does not depend on the device's culture.
			if (LastModifyTimeUTC != DateTime.MinValue)
			{
				param += "&lastModifyTimeInUTC=" + LastModifyTimeUTC.ToString("MM/dd/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
			}
			param = param + "&wellanozip=true&Base64Encode=false";
			if (_sharePerm > 0)
			{
				// The invariant culture keeps a dot as the decimal separator, so 1.5 is sent as
				// "1.5", never "1,5".
				param += "&perm=" + _sharePerm.ToString(System.Globalization.CultureInfo.InvariantCulture);
			}
			// Kept only so the empty-root error log below can show the exact request.
			fullURL = url + "&" + param;
			dtReqStart = DateTime.Now;
			base.BeginSendRequest(url + "&" + param,"");
		}

		/// <summary>
		/// The StreamBridge's GetStream result is returned in place of the raw response stream.
		/// </summary>
		protected override Stream GetCustStream(Stream resStream)
		{
			StreamBridge sbridge = new StreamBridge(resStream);
			return sbridge.GetStream();
		}

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
			// Measured from dtReqStart, which SendRequestToServer sets; a round trip over 5
			// seconds is logged with its path and method.
			TimeSpan tspan = DateTime.Now.Subtract(dtReqStart);
            if (tspan.TotalSeconds > 5.0)
            {
                LogUtil.LogPerf($"API-GetFileFolderList - path={this.mParentpath}, method={this.fetchMethod}, cost={tspan.TotalMilliseconds}ms");
            }
			FuncResult<List<ObjItemBase>> finalRet = new FuncResult<List<ObjItemBase>>();
			// Copies the transport status first so the failure branch still carries it.
			finalRet.status = fRet.status;
			if (fRet.Result)
            {
                string status = "";

                if (mapResults.TryGetValue("RETURN_STATUS", out status))
                {
					
                    finalRet.status = int.Parse(status);
                    fRet.status = int.Parse(status);
                    if (status != "0")
                    {
						finalRet.Result = false;
                        if (status == "1")
                        {
							finalRet.Description = DictUtil.GetResource("API.NotLogOn");
                        }
                        else if(status=="3")
                        {
                            finalRet.Description = DictUtil.GetResource("API.FolderList_NullParent");
                        }else if (status == "5"){
							// Status 5 is reported as not modified and is excluded from the
							// empty-root error log below.
							finalRet.Description = "Folder not modified.";
						}
                    }
                    else if (string.IsNullOrEmpty(WellaNoSystem.Instance.SessionID))
                    {
						// A success status with no session ID is rewritten to status 1 and not
						// logged on, so callers handle it like a server-side logon failure.
						LogUtil.LogError("[APIGetFileFolderList] - sessionID is empty");
                        finalRet.status = 1;
						finalRet.Result = false;
                        finalRet.Description = DictUtil.GetResource("API.NotLogOn");
                    }
                    else
                    {
                        GetValueFromServer(finalRet);    
                    }
                    // For the root paths "\" or "\\", logs when no list was produced, or when an
                    // empty list came back with any status other than 5.
                    if ((mParentpath.CompareTo("\\") == 0 || mParentpath.CompareTo("\\\\") == 0) && (finalRet.ObjValue == null || 
                        (finalRet.ObjValue != null && finalRet.status != 5 && finalRet.ObjValue.Count() == 0)))
                    {
                        LogUtil.LogError($"[APIGetFileFolderList] - {this.fullURL}, status={finalRet.status}");
                    }
                }
                else
                {
					finalRet.Result = false;
                    finalRet.Description = DictUtil.GetResource("API.ServerUnknowError");
                }
            }
            else
            {
				// Every transport failure is reported as a network error; the base's description
				// is discarded.
				finalRet.Description = DictUtil.GetResource("API.Network.Error");
				finalRet.Result = false;
            }
			if (ActionCallback != null)
			{
				ActionCallback(finalRet);
			}
        }

		/// <summary>
		/// Uses the same numbering as the other list calls: an unsuffixed key set, then _1 to _N,
		/// where N is RETURN_OBJNAME_NUM. The loop includes N itself. Parsing that takes more than
		/// a second is logged with the record count.
		/// </summary>
		protected override void GetValueFromServer(FuncResult<List<ObjItemBase>> fres)
		{
			DateTime dtBegin = DateTime.Now;
			base.GetValueFromServer(fres);
			int recordsCnt = 0;
			string numKey = "RETURN_OBJNAME_NUM";
			if (mapResults.ContainsKey(numKey))
			{
				recordsCnt = StringUtil.StrToInt(mapResults[numKey], 0);
			}
			string strPostfix = "";
			string strPrefix = "RETURN_";
			List<ObjItemBase> resList = new List<ObjItemBase>();
			for (int i = 0; i <= recordsCnt; i++)
			{
				if (i == 0)
					strPostfix = "";
				else
					strPostfix = "_" + i.ToString();
				string path;
				if (mapResults.TryGetValue(strPrefix + "OBJPATH" + strPostfix, out path))
				{
					// Unless _returnParentFolder is set, this drops entries whose path is empty or
					// equals mParentpath with or without a trailing backslash, with spaces
					// ignored. For parent "\Docs", both "\Docs" and "\Docs\" are dropped.
					if (!_returnParentFolder)
					{
						if (path.Replace(" ", "") == "" || path.Replace(" ", "").CompareTo(this.mParentpath.Replace(" ", "")) == 0 ||
							path.Replace(" ", "").CompareTo(this.mParentpath.Replace(" ", "") + "\\") == 0)
						{
							//skip the current folder info
							continue;
						}
					}
					ObjItemBase res = new ObjItemBase();
					// If OBJNAME is missing, the item is added with only ObjID set. If a later key
					// is missing, the exception is logged and the partly filled item is still
					// added in finally.
					try
					{
						res.ObjID = StringUtil.StrToLong(mapResults[strPrefix + "OBJID" + strPostfix], 0);
						string strName;
						if (mapResults.TryGetValue(strPrefix + "OBJNAME" + strPostfix, out strName))
						{
							res.ObjName = strName;
							if (path != "\\" && path != "\\\\" && path.EndsWith("\\"))
								res.ObjPath = path.Remove(path.Length - 1);
							else
								res.ObjPath = path;

							res.ObjType = StringUtil.StrToInt(mapResults[strPrefix + "OBJTYPE" + strPostfix], 0);
							res.ObjSize = StringUtil.StrToLong(mapResults[strPrefix + "OBJSIZE" + strPostfix], 0);
							res.SubFilesCount = StringUtil.StrToInt(mapResults[strPrefix + "SUBFILESCOUNT" + strPostfix], 0);
							res.SubFolderCount = StringUtil.StrToInt(mapResults[strPrefix + "SUBFOLDERSCOUNT" + strPostfix], 0);
							res.ModifyTime = StringUtil.UTCStringFullToDate(mapResults[strPrefix + "MODIFYTIME" + strPostfix]);
							res.ShareID = StringUtil.StrToLong(mapResults[strPrefix + "SHAREID" + strPostfix], 0);
							res.Permission = StringUtil.StrToDouble((mapResults[strPrefix + "PERMISSIONID" + strPostfix]), 0);
							// Turns a null value into an empty string so Md5Code is never null.
							res.Md5Code = mapResults[strPrefix + "MD5CODE" + strPostfix] ?? "";
							res.CreatorID = StringUtil.StrToLong(mapResults[strPrefix + "CREATEID" + strPostfix], 0);
							res.CreateTime = StringUtil.UTCStringFullToDate(mapResults[strPrefix + "CREATETIME" + strPostfix]);

							string ppPath = "";
							if (!string.IsNullOrEmpty(res.ObjPath))
							{
								ppPath = FileSystemUtil.GetParnetFolderPath(res.ObjPath);

							}
							// Same lowercase parent-path hash as APIGetFileDetail. Items with no
							// path share a single ParentID.
							res.ParentID = ppPath.ToLower().GetStableHashCode();
							// Stamps the current local time only on the entry for the requested
							// folder itself. That entry survives only when the skip above did not
							// drop it.
							if (res.ObjType == (int)ObjTypeEnum.Folder && string.Compare(mParentpath, res.ObjPath, true) == 0)
							{
								res.RefTime = DateTime.Now;
							}
							//get user id
							res.Uid = (WellaNoSystem.Instance.Customer != null) ? WellaNoSystem.Instance.Customer.CustomerID : 0;
							if (res.Uid == 0)
							{
								LogUtil.LogError("[APIGetFileFolder] " + res.ObjPath + " Unable to retrieve customerID");
							}
						}
					}
					catch (Exception exc)
					{
						LogUtil.LogError(exc.Message + "---" + exc.StackTrace);
					}
					finally
					{
						resList.Add(res);
					}
				}
			}

			TimeSpan tsp = DateTime.Now.Subtract(dtBegin);
			if (tsp.TotalSeconds > 1)
			{
				LogUtil.LogPerf($"API GetFolderFileList-GetValueFromServer-Records: {recordsCnt}; cost={tsp.TotalMilliseconds}ms");
			}

			fres.ObjValue = resList;
		}
       

	}               
}
