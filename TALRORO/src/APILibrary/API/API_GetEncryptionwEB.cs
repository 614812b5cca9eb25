/*
 * Supplies the session URL of the client encryption page plus a script snippet. It sends no
 * request itself, since both request methods are empty.
 */
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.APILibrary.MOD;
using TALRORO.Common;
using TALRORO.Common.Enums;
using TALRORO.Common.Util;

namespace TALRORO.APILibrary.API {
    public class API_GetEncryptionWeb : APIBase<string> {

        /// <summary>
        /// JavaScript that replaces alert with a call to window.external.alertMessage, so page
        /// alerts go to the host.
        /// </summary>
        public const string SCRIPTSET = "javascript:\r\n                        function alert(str)\r\n                        {\r\n                            window.external.alertMessage(str);\r\n                        }";

        string setEncrytionUrl;
        public string SetEncrytionUrl {
            get { return setEncrytionUrl; }
        }

        public API_GetEncryptionWeb() {
            setEncrytionUrl = GetBaseUrlWithSessionID(@"/file/EncryptionForClient.aspx", false);
        }
        public override void SendRequestToServer() {
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet) {
        }
    }
}
