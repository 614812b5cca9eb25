/*
 * Sends a password and its type to the server for comparison against the one stored for the
 * session. Completion goes through the shared endRequestToServer handler, and on success
 * GetValueFromServer sets the value to true.
 */
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.APILibrary.MOD;
using TALRORO.Common;
using TALRORO.Common.Enums;
using TALRORO.Common.Util;

namespace TALRORO.APILibrary.API
{
    public class API_ComparePassword : APIBase<bool>
    {
        private int psdtype = 1;
        private string psd = "";
        public API_ComparePassword(string password, EnumPasswordType passwordtype = EnumPasswordType.PasswordType_Login)
        {
            // The enum's numeric value is what goes into the type query parameter; the default is
            // the login password type.
            psdtype = (int)passwordtype;
            psd = password;
        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithSessionID("/api/secure/comparepassword.aspx", false);
            string query = string.Format("type={0}&password={1}"
                 , UriUtil.EscapeDataString(psdtype, psd));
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
