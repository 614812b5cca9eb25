/*
 * Fetches the logged-on account's space, download quota, cash, coupon and credit figures as one
 * AccountBalance. SendRequestToServer adds the quickset flag to the session URL.
 * GetValueFromServer runs only after RETURN_STATUS 0 and reads each field from mapResults.
 */
using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Space, download quota and cash of the logged-on account.
    /// </summary>
    public class APIGetAccountBalance : APIBase<AccountBalance>
    {
        private bool mQuickSet;

        public APIGetAccountBalance(bool quickset)
        {
            mQuickSet = quickset;
        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithSessionID(APIURLsPool.API_GetAccountBalance, false);
            // bool.ToString gives "True" or "False", and ToLower turns that into "true" or
            // "false".
            url += "&quickset=" + mQuickSet.ToString().ToLower();
            BeginSendRequest(url, "");
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            endRequestToServer(fRet, null);
        }

        protected override void GetValueFromServer(FuncResult<AccountBalance> fres)
        {
            base.GetValueFromServer(fres);
            AccountBalance balance = new AccountBalance();
            // Each indexer throws KeyNotFoundException when its key is absent. SendAndEnd catches
            // that from EndRequestToServer and logs it, and because the callback has not run yet,
            // it gives the callback one failed result with API.ServerUnknowError.
            balance.CustomerID = StringUtil.StrToLong(mapResults["RETURN_CUSTOMERID"], 0);
            balance.Maxspace = StringUtil.StrToLong(mapResults["RETURN_MAXSPACE"], 0);
            balance.FileSpaceUsed = StringUtil.StrToLong(mapResults["RETURN_FILESPACEUSED"], 0);
            balance.MaxdownloadBytes = StringUtil.StrToLong(mapResults["RETURN_MAXDOWNLOADBYTES"], 0);
            balance.UsedDownloadBtye = StringUtil.StrToLong(mapResults["RETURN_USEDDOWNLOADBYTES"], 0);
            balance.CashBalance = StringUtil.StrToDouble(mapResults["RETURN_CASHBALANCE"], 0);
            balance.SvcCouponBalance = StringUtil.StrToDouble(mapResults["RETURN_SVCCOUPONBALANCE"], 0);
            balance.CreditLine = StringUtil.StrToDouble(mapResults["RETURN_CREDITLINE"], 0);
            // RETURN_DATE is read as a full UTC string into LastGetTime.
            balance.LastGetTime = StringUtil.UTCStringFullToDate(mapResults["RETURN_DATE"]);
            fres.ObjValue = balance;
        }
    }
}
