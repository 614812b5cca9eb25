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
            string value;
            AccountBalance balance = new AccountBalance();
            if (mapResults.TryGetValue("RETURN_CUSTOMERID", out value))
                balance.CustomerID = StringUtil.StrToLong(value, 0);
            if (mapResults.TryGetValue("RETURN_MAXSPACE", out value))
                balance.Maxspace = StringUtil.StrToLong(value, 0);
            if (mapResults.TryGetValue("RETURN_FILESPACEUSED", out value))
                balance.FileSpaceUsed = StringUtil.StrToLong(value, 0);
            if (mapResults.TryGetValue("RETURN_MAXDOWNLOADBYTES", out value))
                balance.MaxdownloadBytes = StringUtil.StrToLong(value, 0);
            if (mapResults.TryGetValue("RETURN_USEDDOWNLOADBYTES", out value))
                balance.UsedDownloadBtye = StringUtil.StrToLong(value, 0);
            if (mapResults.TryGetValue("RETURN_CASHBALANCE", out value))
                balance.CashBalance = StringUtil.StrToDouble(value, 0);
            if (mapResults.TryGetValue("RETURN_SVCCOUPONBALANCE", out value))
                balance.SvcCouponBalance = StringUtil.StrToDouble(value, 0);
            if (mapResults.TryGetValue("RETURN_CREDITLINE", out value))
                balance.CreditLine = StringUtil.StrToDouble(value, 0);
            if (mapResults.TryGetValue("RETURN_DATE", out value))
                balance.LastGetTime = StringUtil.UTCStringFullToDate(value);
            fres.ObjValue = balance;
        }
    }
}
