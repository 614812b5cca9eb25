/*
 * Checks whether a given session ID is still valid by replaying the customer-info request with
 * action=refresh and waiting for the answer synchronously. Verify starts the request and blocks on
 * a ManualResetEvent. EndRequestToServer runs the inherited handling, records the result and then
 * sets the event.
 */
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;
using System.Threading;
using TALRORO.Common;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// 验证SessionID，是否有效
    /// </summary>
    public class APIVerifySessionID : APIGetCustomerInfo
    {

        string _sesID = "";
        bool _verified = false;

        System.Threading.ManualResetEvent mre = new System.Threading.ManualResetEvent(false);

        public APIVerifySessionID(string sesID)
        {
            _verifySession = true;
            this._sesID = sesID;
        }


        /// <returns> 用户信息,如果验证失败，则返回NULL </returns>
        public ICustomers Verify()
        {
                   SendRequestToServer();
            mre.WaitOne();
          
            // cust is inherited from the customer-info request; null signals that verification
            // failed.
            return _verified ? cust : null;
        }



        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithoutSessionID(APIURLsPool.API_GetCustomerInfo, false);

            string query = "action=refresh&sesID=" + _sesID;

            BeginSendRequest(url + "&" + query, "");
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            base.EndRequestToServer(fRet);
            _verified = fRet.Result;
            mre.Set();
        }
    }
}
