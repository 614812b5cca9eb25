/*
 * Sends the profile of the current WellaNoSystem.Instance.Customer to the server. All fourteen
 * fields are escaped and placed in the query string, and the body is empty. EndRequestToServer
 * turns RETURN_STATUS into a bool result, with fixed English messages for the failure cases.
 */
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.Common;
using TALRORO.Common.Util;

namespace TALRORO.APILibrary.API
{
    public class APIUpdateCustomerInfo : APIBase<bool>
    {

        public APIUpdateCustomerInfo()
            : base()
        {
        }

        public override void SendRequestToServer()
        {
            ICustomers cust = WellaNoSystem.Instance.Customer;
            // The customer is read when the request is sent, not when the object is constructed.
            // The array order must match placeholders {0}–{13} exactly, because a shifted entry
            // would send a value under the wrong parameter name.
            string url = GetBaseUrlWithSessionID(APIURLsPool.API_UpdateCustInfo) + "&" + string.Format("customerID={0}&username={1}&email={2}&firstname={3}&lastname={4}&addressline1={5}&addressline2={6}&city={7}&stateID={8}&zip={9}&countryID={10}&homePhoneNumber={11}&cellPhoneNumber={12}&site={13}", UriUtil.EscapeDataString(new object[] { cust.CustomerID, cust.Username, cust.EmailAddress, cust.FirstName, cust.LastName, cust.AddressLine1, cust.AddressLine2, cust.City, cust.Stated, cust.Zip, cust.CountryID, cust.HomePhoneNumber, cust.CellPhoneNumber, cust.Site }));

            //postString为主文体,其他参数都包含在url里面
            string postString = "";
            BeginSendRequest(url, postString);
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            FuncResult<bool> objRet = new FuncResult<bool>();
            if (fRet.Result)
            {
                string strValue = "";
                if (mapResults.TryGetValue("RETURN_STATUS", out strValue) == true)
                {
                    objRet.status = int.Parse(strValue);
                    fRet.status = int.Parse(strValue);
                    // Only status "1" gets a description, so other non-zero codes fail with none.
                    if (strValue != "0")
                    {
                        objRet.Result = false;
                        if (strValue == "1")
                            objRet.Description = "Not logon.";
                    }
                    else
                    {
                        objRet.Result = true;
                        objRet.Description = DictUtil.GetResource("API.Successful");
                    }
                }
                else
                {
                    objRet.Result = false;
                    objRet.Description = "failed to update.";
                }
            }
            else
            {
                objRet.Description = "failed to update.";
                objRet.Result = false;
            }

            ActionCallback?.Invoke(objRet);
        }
    }
}
