/*
 * Logs a user on with a username, a password and an optional device ID. On success it stores the
 * session, the credentials and a Customers record on the WellaNoSystem singleton.
 * SendRequestToServer puts the relogon flag and the user in the URL and sends the credentials in
 * the POST body. EndRequestToServer reads RETURN_STATUS: codes 0 and 69 go through
 * GetValueFromServer, and codes 63 and 1 call the change-password handler. Every path ends by
 * passing fRet to ActionCallback if one is set.
 */
using TALRORO.Common.Util;
using TALRORO.Common.APIUtil;
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.Common;

namespace TALRORO.APILibrary.API
{
    public class APILogon : APIBase<bool>
    {
		private	string mUsername;
		private	string mPassword;
		private	bool mIsencrypted;
		private	bool mIsAutoLogOn;
        private string mDeviceID;
        /// <summary>
        /// Client type value that goes into the second-factor authentication page URL built in
        /// GetValueFromServer.
        /// </summary>
        private string ClientType = "WindowsDoNet";

        /// <summary>
        /// This overload leaves mDeviceID null; that null is passed on to escaping and triggers the
        /// empty-device log line.
        /// </summary>
        public APILogon(string username, string password, bool isEncrypted, bool isRelogon = false)
        {
            mUsername = username;
            mPassword = password;
            mIsencrypted = isEncrypted;
            mIsAutoLogOn = isRelogon;
        }

        /// <summary>
        /// Same as the first overload, but it also records the device ID sent as DeviceID.
        /// </summary>
        public APILogon(string username, string password, bool isEncrypted, string deviceID, bool isRelogon = false)
        {
            mUsername = username;
            mPassword = password;
            mIsencrypted = isEncrypted;
            mIsAutoLogOn = isRelogon;
            mDeviceID = deviceID;
        }

        public override void SendRequestToServer()
        {

			string url = GetBaseUrl(APIURLsPool.API_Logon, true);
			if (mIsAutoLogOn)
			{
				// Set when the constructor's isRelogon flag is true.
				url += "&relogon=true";
			}
			// The user name is sent in the query string as well as in the body.
			url += string.Format("&user={0}", UriUtil.EscapeDataString(mUsername));

            // The multi-argument EscapeDataString returns the escaped values as an object[]
            // (APILogon_WebDAV stores it that way), and string.Format spreads them over {0} to
            // {2}.
            string aParas = string.Format("username={0}&password={1}&DeviceID={2}",
                UriUtil.EscapeDataString(mUsername,mPassword,mDeviceID)
            );

            // A missing device ID is only logged; the request is still sent.
            if (string.IsNullOrEmpty(mDeviceID))
                LogUtil.LogInfo("AutoLogon device ID is empty");

            BeginSendRequest(url, aParas, null, null, null,"");

        }
        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            if (fRet.Result)
            {
				string status = "";
				if (mapResults.TryGetValue("RETURN_STATUS", out status))
				{
                    // The server's description is taken for every status code through the indexer,
                    // so a response with a status must also carry RETURN_STATUSDESCR.
                    fRet.Description = mapResults["RETURN_STATUSDESCR"];		
					fRet.status = int.Parse(status);
					if (status!="0")
					{
                        fRet.Result = false;
                        fRet.status = StringUtil.StrToInt(status, 0);

                        // Codes 63 and 1 pass the username, the password and the code to the
                        // change-password handler when one is registered. The result still stays a
                        // failure.
                        if (status == "63" || status == "1")
                        {
                            if (WellaNoSystem.Instance.changePasswordHandler != null)
                                WellaNoSystem.Instance.changePasswordHandler(mUsername, mPassword, status);
                        }
                        // 2018-5-2 to handle the MFA
                        if (status == "69")
                        {
                            // Code 69 is turned back into a success, so the session is stored and
                            // the customer gets the second-factor page URL. NeedAuthentication is
                            // left untouched for 69 and cleared for every other nonzero code.
                            fRet.Result = true;
                            this.GetValueFromServer(fRet);
                        }
                        else // normal result!
                            WellaNoSystem.Instance.NeedAuthentication = false;
					}
					else
					{
                        // Status 0: store the session and the customer.
                        this.GetValueFromServer(fRet);
					}
				}
				else
				{
                    // No status key: fail and keep whatever description the transport set.
                    fRet.Result = false;
				}
            }
            else
            {
                // Only a null description is replaced; an empty string set earlier stays as it is.
                if (fRet.Description == null)
                    fRet.Description = DictUtil.GetResource("API.Network.Error");
            }
            if (ActionCallback != null)
            {
                ActionCallback(fRet);
            }
        }

        /// <summary>
        /// Reads the session, parent, customer and user-type keys, which must all be present. It
        /// builds a Customers record with the credentials given at construction. It then publishes
        /// the session on this request and on the singleton, and tells UpdateCustomSessionHandler
        /// if it is set.
        /// </summary>
        protected override void GetValueFromServer(FuncResult<bool> fres)
        {
            base.GetValueFromServer(fres);
			string session = mapResults["RETURN_SESSIONID"];
			string parentID = mapResults["RETURN_PARENTID"];
			string customID = mapResults["RETURN_CUSTOMERID"];
			string usertype = mapResults["RETURN_USERTYPE"];

            ICustomers cus = new Customers();
            // Both IDs pass 0 as the StrToLong fallback.
            cus.CustomerID = StringUtil.StrToLong(customID, 0);
            cus.ParentID = StringUtil.StrToLong(parentID, 0);
            cus.Username = mUsername;
            cus.Password = mPassword;
            cus.UserType = usertype;
            // The page address starts from the system UrlBase. The five query values are escaped
            // together and fill {0} to {4} in order: session, device, device name, client type,
            // user agent.
            cus.URL = string.Format(WellaNoSystem.Instance.UrlBase + "/secure/mobiletfactorauthentication.aspx?sesID={0}&DeviceID={1}&DeviceName={2}&ClientType={3}&UserAgent={4}"
                , UriUtil.EscapeDataString(session, mDeviceID, WellaNoSystem.Instance.DeviceName, ClientType, APIConfigBase.UserAgent));

            // The session is stored on this request as well as on the singleton, in that order,
            // before handlers are notified.
            this.SesID = session;
            WellaNoSystem.Instance.Customer = cus;
            WellaNoSystem.Instance.username = mUsername;
            WellaNoSystem.Instance.password = mPassword;
            WellaNoSystem.Instance.SessionID = session;
            if (WellaNoSystem.Instance.UpdateCustomSessionHandler != null)
                WellaNoSystem.Instance.UpdateCustomSessionHandler(cus, session);

            LogUtil.LogInfo("SessionID received");
            // The bool value only signals success; the real data lives on the singleton.
            fres.ObjValue = true;

        }

    }

}
