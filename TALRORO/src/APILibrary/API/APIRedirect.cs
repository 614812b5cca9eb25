/*
 * Asks the server where the web app lives and stores that address, without its scheme, as the
 * shared host in WellaNoSystem.Instance. The transport result object is passed straight to
 * ActionCallback. Its Result is turned false only when the reply has no RETURN_WEBAPPURL.
 */
using System;
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.Common;
using TALRORO.Common.Util;

namespace TALRORO.APILibrary.API
{
    public class APIRedirect : APIBase < bool>
    {

        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithSessionID(APIURLsPool.API_Redirect);

            BeginSendRequest(url, "");
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            if ( fRet.Result )
            {
                string strValue = "";
                if (mapResults.TryGetValue("RETURN_WEBAPPURL", out strValue))
                {
                    string host = string.Empty;
                    int schemeEnd = strValue.IndexOf("://");
                    if (schemeEnd > 0)
                    {
                        host = strValue.Substring(schemeEnd + 3);
                    }
                    else
                    {
                        host = strValue;
                    }
                    WellaNoSystem.Instance.Host = host;
                }
                else
                {
                    fRet.Result = false;
                    fRet.Description = DictUtil.GetResource("API.ServerUnknowError");
                }
            }
            ActionCallback?.Invoke(fRet);
        }
    }
}
