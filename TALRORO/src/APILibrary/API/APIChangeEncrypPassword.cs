/*
 * Changes the signed-in customer's password by sending the new and old password, together with
 * every stored profile field of the given customer, to the session-bound endpoint named
 * API_CreatNewUser. Once the reply is processed, the new password is recorded in
 * APIConfig.UserPassword so later calls use it.
 */
using TALRORO.Common;
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.Common.Util;

namespace TALRORO.APILibrary.API
{
    public class APIChangeEncrypPassword : APIBase<bool>
    {
        private string NewPassword;
        private string oldPassword;
        private ICustomers thiscust;

        public APIChangeEncrypPassword(string newpassword, string oldpassword, ICustomers ThisCustomer)
        {
            this.thiscust = ThisCustomer;
            this.NewPassword = newpassword;
            this.oldPassword = oldpassword;
        }

        public override void SendRequestToServer()
        {
            string requestUrlString = this.GetBaseUrlWithSessionID(APIURLsPool.API_CreatNewUser, false);
            // The sixteen values are escaped together and fill placeholders {0} to {15} by
            // position, so adding or reordering a field means changing the array and the format
            // string in step.
            string queryString = string.Format("customerID={0}&username={1}&password={2}&email={3}&firstname={4}&lastname={5}&addressline1={6}&addressline2={7}&city={8}&stateID={9}&zip={10}&countryID={11}&homePhoneNumber={12}&cellPhoneNumber={13}&site={14}&oldpassword={15}", TALRORO.Common.Util.UriUtil.EscapeDataString(new object[] { thiscust.CustomerID, thiscust.Username, NewPassword, thiscust.EmailAddress, thiscust.FirstName, thiscust.LastName, thiscust.AddressLine1, thiscust.AddressLine2, thiscust.City, thiscust.Stated, thiscust.Zip, thiscust.CountryID, thiscust.HomePhoneNumber, thiscust.CellPhoneNumber, thiscust.Site, oldPassword }));
            this.BeginSendRequest(requestUrlString + "&" + queryString, "", null, null, null, "");
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            this.endRequestToServer(fRet, null);
        }

        protected override void GetValueFromServer(FuncResult<bool> fres)
        {
            // Success is set after the base call returns, and the stored password is replaced only
            // at this point.
            base.GetValueFromServer(fres);
            fres.Description = DictUtil.GetResource("API.Successful");
            fres.Result = true;
            fres.ObjValue = true;
            APIConfig.UserPassword = this.NewPassword;
        }
    }
}
