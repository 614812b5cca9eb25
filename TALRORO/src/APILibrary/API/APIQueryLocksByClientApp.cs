/*
 * Asks the server for the lock status of the paths it was given and turns the reply into a list of
 * LockItemInfo. SendRequestToServer puts the escaped paths into the query string of a session URL
 * and sends an empty body. EndRequestToServer then reads the reply from mapResults and maps
 * RETURN_STATUS to a result. Only status 0 goes on to GetValueFromServer, which reads the numbered
 * path and lock keys into items. The outcome reaches the caller only through ActionCallback, and
 * only when one is set.
 */
using System;
using System.Collections.Generic;
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.Common;
using TALRORO.Common.Util;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Query locks.当传入一个folder时，它只会返回该folder下第一层item的lock信息
    /// </summary>
    public class APIQueryLocksByClientApp : APIBase<List<LockItemInfo>>
    {
        /// <summary>
        /// The paths string passed to the constructor, sent as a single escaped ObjPaths value.
        /// </summary>
        private string servePaths;

        public APIQueryLocksByClientApp(string paths)
        {
            servePaths = paths;
        }

        public override void  SendRequestToServer()
        {
            string url = GetBaseUrlWithSessionID(APIURLsPool.API_QueryLocksByClientApp);

            // The whole paths string is escaped as one value, so any separator inside it reaches
            // the server escaped along with it.
            string postString = string.Format("ObjPaths={0}", Uri.EscapeDataString(servePaths));

            BeginSendRequest(url + "&" + postString, "");
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            // A new typed result is built for the callback. fRet only brings the transport outcome
            // and has its status copied onto it.
            FuncResult<List<LockItemInfo>> objRet = new FuncResult<List<LockItemInfo>>();
            if (fRet.Result)
            {
                //fRet.Description 中存储了失败的原因。
                string strValue = string.Empty;
                if (mapResults.TryGetValue("RETURN_STATUS", out strValue) == true)
                {
                    objRet.status = int.Parse(strValue);
                    fRet.status = int.Parse(strValue);
                    // Any status other than "0" fails. Only 1, 2 and 30 get a description, so
                    // other codes leave it unset.
                    if (strValue != "0")
                    {
                        objRet.Result = false;
                        if (strValue == "1")
                            objRet.Description = DictUtil.GetResource("API.NotLogOn");
                        else if (strValue == "2")
                            objRet.Description = "Failed";
                        else if (strValue == "30")
                            objRet.Description = "No file was Locked";
                    }
                    else
                    {
                        GetValueFromServer(objRet);
                    }
                }
                else
                {
                    // A reply with no RETURN_STATUS key counts as a failure, even when the
                    // transport itself succeeded.
                    objRet.Result = false;
                    objRet.Description = DictUtil.GetResource("API.Error");
                }
            }
            else
            {
                objRet.Description = fRet.Description;
                objRet.Result = false;
            }

            if (ActionCallback != null)
                this.ActionCallback(objRet);
        }

        protected override void GetValueFromServer(FuncResult<List<LockItemInfo>> fres)
        {
            base.GetValueFromServer(fres);

            int iResultCount = 0;
            string strKey = "RETURN_OBJPATH_NUM";
            if (mapResults.ContainsKey(strKey))
            {
                iResultCount = mapResults[strKey].StrToInt(0);
            }
            string subIndex = "";

            List<LockItemInfo> items = new List<LockItemInfo>();

            // Index 0 uses bare keys and later indexes use a suffix, so the loop runs count+1
            // times. For example, a count of 2 reads RETURN_OBJPATH, RETURN_OBJPATH_1 and
            // RETURN_OBJPATH_2. A missing count leaves it at 0, so only the bare keys are tried.
            for (int i = 0; i <= iResultCount; i++)
            {
                if (i == 0)
                    subIndex = "";
                else
                    subIndex = "_" + i.ToString();
                if (mapResults.TryGetValue("RETURN_OBJPATH" + subIndex, out strKey) == true)
                {
                    LockItemInfo obj = new LockItemInfo();
                    // If reading the lock status or path throws, the error is logged and the
                    // finally block still adds the item. It keeps whatever fields were set before
                    // the failure.
                    try
                    {
                        obj.LockStatus = int.Parse(mapResults["RETURN_LOCKSTATUS" + subIndex]);
                        obj.ObjPath = mapResults["RETURN_OBJPATH" + subIndex];
                    }
                    catch (Exception ex)
                    {
                        LogUtil.LogError(ex);
                    }
                    finally
                    {
                        items.Add(obj);
                    }
                }
            }

            fres.ObjValue = items;
        }
    }
}
