/*
 * Logs a user on through the same endpoint as APILogon and returns the resulting Customers record
 * instead of a bool. The credentials and mac go in the POST body, with the relogon flag added
 * after them. EndRequestToServer builds a new typed result: status 0 fills it through
 * GetValueFromServer, and every other outcome gets a localized message. The result is passed to
 * ActionCallback if one is set.
 */
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.Common;

namespace TALRORO.APILibrary.API
{
    public class APILogon_WebDAV : APIBase<Customers>
    {
		private	string mUsername;
		private	string mPassword;
        /// <summary>
        /// Sent to the server as the DeviceID parameter.
        /// </summary>
        private string mMac;
		private	bool mIsencrypted;
		private	bool mIsAutoLogOn;

        public APILogon_WebDAV(string username,string password,string mac,bool isEncrypted,bool isAutoLogOn=false)
        {
            mUsername = username;
            mPassword = password;
            mMac = mac;
            mIsencrypted = isEncrypted;
            mIsAutoLogOn = isAutoLogOn;
        }
        public override void SendRequestToServer()
        {	
		
			string url = GetBaseUrl(APIURLsPool.API_Logon, true);			
			string aParas ="username={0}&password={1}&DeviceID={2}";
            // The three values come back escaped as an object[], which the next line spreads over
            // the format placeholders.
            object[] paras=UriUtil.EscapeDataString(mUsername,mPassword,mMac);	
			aParas = string.Format(aParas, paras);
			string p = "";
			// Unlike APILogon, the relogon flag goes in the POST body here, and no user is added
			// to the URL.
			if (mIsAutoLogOn)
			{
				p = "&relogon=true";
			}
			
			BeginSendRequest(url, aParas + p, null, null, null, null);

        }
        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
			FuncResult<Customers> aRet = new FuncResult<Customers>();
            if (fRet.Result)
            {
				string status="";
				if (mapResults.TryGetValue("RETURN_STATUS",out status))
				{
					// int.Parse throws on non-numeric status text.
					aRet.status = int.Parse(status);
					if (status!="0")
					{
                        string des = "";
                        // The description is optional on failure, so TryGetValue is used here
                        // instead of the indexer.
                        mapResults.TryGetValue("RETURN_STATUSDESCR", out des);
						aRet.Result = false;
                        // Code 21 always shows the not-activated message, even when the server
                        // sent text.
                        if (status == "21")
                        {
                        	aRet.Description = DictUtil.GetResource("API.NotActivated");
                        }
                        else
                        {
                            // Other codes prefer the server's own text and fall back to the
                            // generic logon-failed message.
                            if (!string.IsNullOrEmpty(des))
                            {
                                aRet.Description = des;  
                            }
                            else
                            {
                                aRet.Description = DictUtil.GetResource("API.LogonFailed"); 
                            }
                        }
					}
					else
					{
                        this.GetValueFromServer(aRet);
					}
				}
				else
				{
					// The response was parsed but had no status key.
					aRet.Result = false;
                    aRet.Description = DictUtil.GetResource("API.ServerUnknowError");
				}
            }
            else
            {
                // On transport failure the generic network message replaces any description the
                // transport set.
                aRet.Result = false;
                aRet.Description = DictUtil.GetResource("API.Network.Error");
            }
            if (this.ActionCallback != null)
            {
                ActionCallback(aRet);
            }
        }

        /// <summary>
        /// Needs the SESSIONID, PARENTID, CUSTOMERID, USERTYPE, STATUSDESCR and USERNAME keys; a
        /// missing one throws. The user name comes from the server reply, while the password is the
        /// one given at construction. The customer and session go onto the singleton, and
        /// UpdateCustomSessionHandler is told if it is set.
        /// </summary>
        protected override void GetValueFromServer(FuncResult<Customers> fres)
        {
            base.GetValueFromServer(fres);
			string session = mapResults["RETURN_SESSIONID"];
			string parentID = mapResults["RETURN_PARENTID"];
			string customID = mapResults["RETURN_CUSTOMERID"];
			string usertype = mapResults["RETURN_USERTYPE"];
			string description = mapResults["RETURN_STATUSDESCR"];

            Customers cus = new Customers();
            cus.CustomerID = StringUtil.StrToLong(customID, 0);
            cus.ParentID = StringUtil.StrToLong(parentID, 0);
            cus.Username = mapResults["RETURN_USERNAME"];
            cus.Password = mPassword;
            cus.UserType = usertype;
            cus.SesID = session;
            WellaNoSystem.Instance.Customer = cus;
            WellaNoSystem.Instance.SessionID = session;
            if (WellaNoSystem.Instance.UpdateCustomSessionHandler != null)
                WellaNoSystem.Instance.UpdateCustomSessionHandler(cus, session);

            // The same Customers instance given to the singleton is returned to the caller.
            fres.ObjValue = cus;

        }

    }
}
