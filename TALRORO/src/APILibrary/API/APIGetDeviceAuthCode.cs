/*
 * Requests a device authorization code for a client and returns it as an AuthCode. The constructor
 * AES-encrypts the client ID with a key built from the current UTC date. SendRequestToServer sends
 * the escaped fields. EndRequestToServer turns the base's bool result into a FuncResult<AuthCode>
 * and always passes that to ActionCallback.
 */
using System;
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.Common.Util.Encryption;
using TALRORO.APILibrary.MOD;

namespace TALRORO.APILibrary.API
{
	public class APIGetDeviceAuthCode : APIBase<AuthCode>
	{
		private string clientID;
		private string deviceName;
		private string description;
		private string action;

		public APIGetDeviceAuthCode(string id,string name, string descr, string ac)
		{
			// The key is the UTC date formatted yyyy-MM-dd, so it changes at midnight UTC. An
			// instance built just before then carries an ID encrypted with the previous day's key.
			clientID = AES.EncryptString(id,DateTime.UtcNow.ToString("yyyy-MM-dd"));
			deviceName = name;
			description = descr;
			action = ac;
		}
        public override void SendRequestToServer()
        {
            string url = base.GetBaseUrlWithSessionID(APIURLsPool.APIGetDeviceAuthCode);
            // The four values are escaped together and fill placeholders {0} to {3} in the order
            // listed.
            string param = string.Format("ClientID={0}&DeviceName={1}&Descr={2}&Action={3}", UriUtil.EscapeDataString(new object[] { clientID, deviceName, description, action }));

            base.BeginSendRequest(url + "&" + param, "");
        }
        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
			FuncResult<AuthCode> finalResult = new FuncResult<AuthCode>();
            if (fRet.Result)
            {
                string status = "";

                if (mapResults.TryGetValue("RETURN_STATUS", out status))
                {
                    finalResult.status = int.Parse(status);
                    fRet.status = int.Parse(status);
                    if (status != "0")
                    {
                        fRet.Result = false;
                        // A non-zero status passes on the server's own RETURN_STATUSDESCR text.
                        // The indexer throws if that key is absent.
                        fRet.Description = mapResults["RETURN_STATUSDESCR"];
                        finalResult.Description = fRet.Description;
                    }
                    else
                    {
						finalResult.Result = true;
						AuthCode authRet = new AuthCode();
						authRet.AuthCodeID = mapResults["RETURN_AUTHCODE"];
						finalResult.ObjValue = authRet;
                    }
                }
                else
                {
					// A missing status yields a failure with no description and the status left at
					// its default.
					finalResult.Result = false;
                }
            }
            else
            {
				// On transport failure the base's status and description are copied, so the caller
				// sees the network error text.
				finalResult.status = fRet.status;
				finalResult.Result = false;
				finalResult.Description = fRet.Description;
            }
			ActionCallback?.Invoke(finalResult);
        }
	}
}
