/*
 * Asks the server for the storage quota and the space used under a folder path, and returns them
 * as an AccountBalance. The path is escaped into the query string and the body is empty. When the
 * base class has filled mapResults, EndRequestToServer reads RETURN_STATUS, builds a new typed
 * result and hands it to ActionCallback if one is set.
 */
using System;

using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.Common.APIUtil;
using TALRORO.WindowsPhoneDataEntities.MOD;


namespace TALRORO.APILibrary.API
{
    class APIGetStorageSpace : APIBase<AccountBalance>
    {
        /// <summary>
        /// Folder whose space figures are requested; it starts as an empty string until the
        /// constructor overwrites it.
        /// </summary>
        private String _folderPath = "";

        public APIGetStorageSpace(String folderPath)
        {
            _folderPath = folderPath;
        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithSessionID(APIURLsPool.API_GetStorageSpaceURL, false);
            // The folder path goes through the API escaping helper, because it may contain
            // separators, spaces or '&' that would otherwise break the query.
            string sString = string.Format("folderpath={0}", StringUtil.GetAPIEscapeDataString(_folderPath));
            BeginSendRequest(url + "&" + sString, "", null, null, null,"");
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            FuncResult<AccountBalance> aRet = new FuncResult<AccountBalance>();
            if (fRet.Result)
            {
                string status = "";
                if (mapResults.TryGetValue("RETURN_STATUS", out status))
                {
                    // int.Parse throws on non-numeric status text; the code is stored on both the
                    // typed and the transport result.
                    aRet.status = int.Parse(status);
                    fRet.status = int.Parse(status);
                    // A nonzero status writes the not-logged-on message onto fRet.
                    if (status != "0")
                    {
                        fRet.Result = false;
                        fRet.Description = DictUtil.GetResource("API.NotLogOn");

                    }
                    else
                    {
                            AccountBalance accountBalance = new AccountBalance();
                            // Both sizes pass 0 as the StrToLong fallback. The three keys are read
                            // with the indexer, so all of them must be present when the status is
                            // 0.
                            accountBalance.Maxspace = StringUtil.StrToLong(mapResults["RETURN_MAXSPACE"], 0);
                            accountBalance.FileSpaceUsed = StringUtil.StrToLong(mapResults["RETURN_FILESPACEUSED"],0);
                            // RETURN_DATE is converted from its full UTC string form into a date
                            // and kept as the time the figures were fetched.
                            accountBalance.LastGetTime = StringUtil.UTCStringFullToDate(mapResults["RETURN_DATE"]);

                            aRet.Result = true;
                            aRet.ObjValue = accountBalance;
                    }
                }
                else
                {
                    // The response was parsed but had no status key.
                    aRet.Result = false;
                    aRet.Description = DictUtil.GetResource("API.Error");
                }
            }
            else
            {
                // On transport failure the outcome and its message are copied through.
                aRet.Result = fRet.Result;
                aRet.Description = fRet.Description;
            }
            // Without a callback the result is discarded.
            if (this.ActionCallback != null)
            {
                ActionCallback(aRet);
            }

        }
    }
}
