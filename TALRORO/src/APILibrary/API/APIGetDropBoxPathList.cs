/*
 * Lists the Dropbox path entries under a parent path for one customer. SendRequestToServer sends
 * the escaped parent path. EndRequestToServer checks RETURN_STATUS and, on "0", calls
 * GetValueFromServer to turn the numbered RETURN_DROPBOX* entries into DropBoxPathInfo objects.
 * Each object is stamped with the customer ID given to the constructor. The finished result goes
 * to ActionCallback in every branch.
 */
using System;
using System.Collections.Generic;
using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
	public class APIGetDropBoxPathList : APIBase<List<DropBoxPathInfo>>
	{
		string folderPath;
		/// <summary>
		/// Not sent to the server; it is only copied into each entry's CusID.
		/// </summary>
		long _customerID = 0;

		public APIGetDropBoxPathList(string parentPath, long custID)
		{
			folderPath = parentPath;
			_customerID = custID;
		}
        public override void SendRequestToServer()
        {
            string url = base.GetBaseUrlWithSessionID(APIURLsPool.API_GetDropBoxPathList);
            string param = string.Format("parentPath={0}", Uri.EscapeDataString(folderPath));

            base.BeginSendRequest(url + "&" + param, "");
        }
        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
			FuncResult<List<DropBoxPathInfo>> finalResult = new FuncResult<List<DropBoxPathInfo>>();
            if (fRet.Result)
            {
                string status = "";

                if (mapResults.TryGetValue("RETURN_STATUS", out status))
                {
                    finalResult.status = int.Parse(status);
                    fRet.status = int.Parse(status);
                    if (status != "0")
                    {
						finalResult.Result = false;
                        // Only status 1 gets a message. Any other non-zero status fails with an
                        // empty Description.
                        if (status == "1")
                        {
							finalResult.Description = DictUtil.GetResource("API.NotLogOn");
                        }
                        
                    }
                    else
                    {
                        GetValueFromServer(finalResult);          
                    }
                }
                else
                {
					finalResult.Result = false;
                    finalResult.Description = DictUtil.GetResource("API.Error");
                }
            }
            else
            {
				finalResult.Description = fRet.Description;
				finalResult.Result = false;
            }
            if (ActionCallback != null)
            {
                ActionCallback(finalResult);
            }

        }

        /// <summary>
        /// Records arrive as one unsuffixed set of keys followed by sets suffixed _1 to _N, where N
        /// is RETURN_DROPBOXPATH_NUM. The loop therefore runs from 0 to N inclusive: with N=2 it
        /// checks RETURN_DROPBOXPATH, RETURN_DROPBOXPATH_1 and RETURN_DROPBOXPATH_2. Without the
        /// count key N stays 0, and only the unsuffixed set is read. An index with no path key is
        /// skipped.
        /// </summary>
        protected override void GetValueFromServer(FuncResult<List<DropBoxPathInfo>> fres)
		{
			base.GetValueFromServer(fres);
			int recordsCnt = 0;
			string numKey = "RETURN_DROPBOXPATH_NUM";
			if (mapResults.ContainsKey(numKey))
			{
				recordsCnt = StringUtil.StrToInt(mapResults[numKey], 0);
			}
			string strPostfix = "";
			List<DropBoxPathInfo> resList = new List<DropBoxPathInfo>();
			for (int i = 0; i <= recordsCnt; i++)
			{
				if (i == 0)
					strPostfix = "";
				else
					strPostfix = "_" + i.ToString();
				string path;
				if (mapResults.TryGetValue("RETURN_DROPBOXPATH" + strPostfix, out path))
				{
					DropBoxPathInfo ci = new DropBoxPathInfo();
					// A missing key throws partway through. The exception is logged, and finally
					// still adds the object, so the list can hold entries with only the earlier
					// fields set.
					try
					{
						// Drops one trailing backslash except on the root forms "\" and "\\"; for
						// example "\Photos\" becomes "\Photos".
						if (path != "\\" && path != "\\\\" && path.EndsWith("\\"))
							ci.DropBoxPath = path.Remove(path.Length - 1);
						else
							ci.DropBoxPath = path;

						ci.DropBoxID = mapResults["RETURN_DROPBOXID" + strPostfix];
						ci.DropBoxName = mapResults["RETURN_DROPBOXNAME" + strPostfix];
						ci.DropBoxCaption = mapResults["RETURN_DROPBOXCAPTION" + strPostfix];
                        ci.DropBoxDescription = mapResults["RETURN_DROPBOXDESCRIPTION" + strPostfix];
						ci.DropBoxCreateTime = StringUtil.UTCStringFullToDate(mapResults["RETURN_DROPBOXCREATETIME" + strPostfix]);
						ci.DropBoxModifyTime = StringUtil.UTCStringFullToDate(mapResults["RETURN_DROPBOXMODIFYTIME" + strPostfix]);
						ci.DropBoxSubFoldersCount = StringUtil.StrToInt(mapResults["RETURN_DROPBOXSUBFOLDERSCOUNT" + strPostfix], 0);
						ci.DrobBoxSubFilesCount = StringUtil.StrToInt(mapResults["RETURN_DROPBOXSUBFILESCOUNT" + strPostfix], 0);
						// Always blank, whatever the server returns.
						ci.DrobBoxPassword = "";
						ci.DrobBoxIsNotify = StringUtil.StrToBool((mapResults["RETURN_DROPBOXISNOTIFY" + strPostfix]),false);
						ci.DropBoxIsEmail = StringUtil.StrToBool((mapResults["RETURN_DROPBOXISNOTIFYEMAIL" + strPostfix]),false);
						ci.DropBoxFolderSize = StringUtil.StrToLong(mapResults["RETURN_DROPBOXFOLDERSIZE" + strPostfix], 0);
						ci.DropBoxURL = mapResults["RETURN_DROPBOPURL" + strPostfix];
                        ci.CusID = _customerID;
					}
					catch (Exception exc)
					{
						LogUtil.LogError(exc);
					}
					finally
					{
						resList.Add(ci);
					}
				}	
			}
			// Always a non-null list, which is empty when no path keys matched.
			fres.ObjValue = resList;
			
		}

		
		
	}
}
