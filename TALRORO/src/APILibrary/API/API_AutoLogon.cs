/*
 * Only builds an auto-logon link; no request is ever sent, since both request methods are empty.
 */
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.APILibrary.MOD;
using TALRORO.Common;
using TALRORO.Common.Enums;
using TALRORO.Common.Util;

namespace TALRORO.APILibrary.API {
    public class API_AutoLogon : APIBase<bool> {
        public override void SendRequestToServer() {
            // nothing to do .
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet) {

        }

        /// <summary>
        /// The target is escaped because it is carried as a query value of the autologon URL.
        /// </summary>
        public string GeAutoLogonURL(string gotoURL) {
            return GetBaseUrlWithSessionID("/api/secure/autologon.aspx", false)
                      + "&gotoURL=" + UriUtil.EscapeDataString(gotoURL);
        }
    }
}
