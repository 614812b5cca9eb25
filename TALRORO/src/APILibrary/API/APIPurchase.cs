/*
 * Sends a store purchase receipt to the server, optionally as a deposit with an amount, and
 * reports the outcome as a bool. The store type picks which endpoint is called. Response handling
 * is passed to the base helper endRequestToServer, and the GetValueFromServer override sets the
 * value to true after the base handling.
 */
using System;

using TALRORO.Common;
using TALRORO.Common.APIUtil;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.Common.Enums;

namespace TALRORO.APILibrary.API
{
    public class APIPurchase : APIBase<bool>
    {
        /// <summary>
        /// Raw receipt text; it is escaped when the request is built.
        /// </summary>
        private string Receipt;
        /// <summary>
        /// Endpoint path chosen by setParams from the store type.
        /// </summary>
        private string appurl;
        /// <summary>
        /// Only the PurchaseInfo constructor sets this; the other one leaves it at the enum's
        /// default value.
        /// </summary>
        EnumPurchaseType purchasetype;
        /// <summary>
        /// Amount sent only with deposit requests.
        /// </summary>
        double amounts;
        public APIPurchase(string aReceipt, EnumStoreType storetype = EnumStoreType.Microsoft, double amount = 0) 
        {
            setParams(aReceipt, storetype, amount);
        }

        public APIPurchase(PurchaseInfo purchaseInfo, EnumStoreType storetype = EnumStoreType.Microsoft)
        {
            setParams(purchaseInfo.ReceiptStr, storetype, purchaseInfo.Amount);
            purchasetype = purchaseInfo.PurchaseType;
        }

        /// <summary>
        /// Shared setup for both constructors. The Microsoft store uses the pooled purchase URL,
        /// and any other store type uses a fixed path.
        /// </summary>
        void setParams(string aReceipt, EnumStoreType storetype, double amount)
        {
            Receipt = aReceipt;
            if (storetype == EnumStoreType.Microsoft)
            {
                appurl = APIURLsPool.API_Purchase;
            }
            else
            {
                appurl = "/api/secure/purchaseonwin8.aspx";
            }
            amounts = amount;
        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithSessionID(appurl, true);
            string postParams = String.Format("Receipt={0}", StringUtil.GetAPIEscapeDataString(Receipt));
            // A deposit adds the action and the amount; an amount of 5 gives
            // "&Action=deposit&amount=5".
            if (purchasetype == EnumPurchaseType.Deposit)
            {
                postParams = String.Format("Receipt={0}&Action=deposit&amount={1}", StringUtil.GetAPIEscapeDataString(Receipt), amounts);
            }
            // The parameters go in the query string and the body is empty.
            BeginSendRequest(url + "&" + postParams, "",null, null, null,"");
        }
        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            // Passes null as the second argument; the meaning of that argument lies in the base
            // helper.
            this.endRequestToServer(fRet, null);
        }

        /// <summary>
        /// Sets the value to true after the base handling.
        /// </summary>
        protected override void GetValueFromServer(FuncResult<bool> fres)
        {
            base.GetValueFromServer(fres);
            fres.ObjValue = true;
        }
    }
}
