/*
 * Logs on through a single sign-on provider. The source and optional flags go in the URL, and the
 * credential goes in the POST body. On status 0 it reads the session id, user name and password
 * from the reply and writes them into the shared WellaNoSystem.Instance before ActionCallback
 * runs, so later code that reads that singleton sees the new session. Any non-zero status fails,
 * using the server's own RETURN_STATUSDESCR text.
 */
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.APILibrary.MOD;

namespace TALRORO.APILibrary.API
{
    public class APISSOlogon : APIBase<SSOInfo>
    {
        string Source;
        string Credential;
        bool Confirm;
        string ClinetID;
        public APISSOlogon(string source, string credential,bool confirm, string clientID = "")
        {
            Source = source;
            Credential = credential;
            Confirm = confirm;
            ClinetID = clientID;
        }
        public override void SendRequestToServer()
        {
            string url = GetBaseUrl(APIURLsPool.API_SSOLogonPublicProvider, true);

            // Source travels in the query string, while the credential goes only in the POST body.
            url += string.Format("&source={0}",
               Source.EscapeDataString());
            string postString = string.Format("credential={0}", Credential.EscapeDataString());
            // The confirm parameter is added only when it is true. string.Format writes the bool
            // as "True".
            if (Confirm == true)
            {
                url += string.Format("&confirm={0}",
                    Confirm);
            }
            if (!string.IsNullOrEmpty(ClinetID))
            {
                url += string.Format("&clientID={0}",
                    ClinetID);
            }
            LogUtil.LogInfo("login source=" + Source);
            BeginSendRequest(url, postString);
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            FuncResult<SSOInfo> objRet = new FuncResult<SSOInfo>();
            if (fRet.Result)
            {
                string strValue = "";
                if (mapResults.TryGetValue("RETURN_STATUS", out strValue) == true)
                {
                    objRet.status = int.Parse(strValue);
                    fRet.status = int.Parse(strValue);
                    if (strValue != "0")
                    {
                        objRet.Result = false;
                        objRet.Description = mapResults["RETURN_STATUSDESCR"];
                    }
                    else
                    {
                        // The singleton's credentials and session id are replaced only on success.
                        // On failure the previous values stay as they were.
                        SSOInfo data = new SSOInfo();
                        data.SessionID = mapResults["RETURN_SESSIONID"];
                        data.User = mapResults["RETURN_USER"];
                        data.Password = mapResults["RETURN_PWD"];
                        WellaNoSystem.Instance.username = data.User;
                        WellaNoSystem.Instance.password = data.Password;
                        WellaNoSystem.Instance.SessionID = data.SessionID;

                        objRet.Result = true;
                        objRet.ObjValue = data;
                    }
                }
                else
                {
                    objRet.Result = false;
                    objRet.Description = DictUtil.GetResource("API.Error");
                }
            }
            else
            {
                // A transport failure passes the transport's description through unchanged.
                objRet.Result = false;
                objRet.Description = fRet.Description;
            }
            if (ActionCallback != null)
                this.ActionCallback(objRet);
        }
    }
}
