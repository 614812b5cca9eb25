/*
 * Sends a new password, the old one and the password type to the update-password API for the
 * current session. Completion goes through the shared endRequestToServer handler, and a successful
 * response sets the value to true in GetValueFromServer.
 */
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.APILibrary.MOD;
using TALRORO.Common;
using TALRORO.Common.Enums;
using TALRORO.Common.Util;

namespace TALRORO.APILibrary.API
{
    public class API_UpdateAccountSecurityPassword : APIBase<bool>
    {
        private int psdtype = 1;
        private string psd = "";
        private string oldPSW = "";
        public API_UpdateAccountSecurityPassword(string password, string oldPassword, EnumPasswordType passwordtype = EnumPasswordType.PasswordType_Login)
        {
            psdtype = (int)passwordtype;
            psd = password;
            oldPSW = oldPassword;
        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithSessionID(APIURLsPool.API_UpdatePassword, false);
            // The type, new password and old password go through UriUtil.EscapeDataString in the
            // same order as the placeholders they fill.
            string query = string.Format("type={0}&NewPassword={1}&OldPassword={2}"
                 , UriUtil.EscapeDataString(psdtype, psd, oldPSW));
            BeginSendRequest(url + "&" + query, "");
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            endRequestToServer(fRet, null);
        }

        protected override void GetValueFromServer(FuncResult<bool> fres)
        {
            base.GetValueFromServer(fres);
            fres.ObjValue = true;
        }
    }
}
