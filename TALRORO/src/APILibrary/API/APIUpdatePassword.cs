/*
 * Changes the user's password. The type number and the escaped old and new passwords go in the
 * POST body to a session URL. EndRequestToServer maps RETURN_STATUS codes 1–4 to fixed English
 * messages and 0 to success. The result is passed to ActionCallback.
 */
using System;
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.Common;
using TALRORO.Common.Util;

namespace TALRORO.APILibrary.API
{
    public class APIUpdatePassword : APIBase<bool>
    {
        int Type;
        string Oldpassword;
        string Newpassword;

        public APIUpdatePassword(int type, string oldpassword, string newpassword)
        {
            Type = type;
            Oldpassword = oldpassword;
            Newpassword = newpassword;

        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithSessionID(APIURLsPool.API_UpdatePassword);

            // The type is formatted as a number. Both passwords are escaped and sent only in the
            // body.
            string postString = string.Format("type={0}&OldPassword={1}&NewPassword={2}",
                Type, Oldpassword.EscapeDataString(),Newpassword.EscapeDataString());


            BeginSendRequest(url, postString);
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            FuncResult<bool> objRet = new FuncResult<bool>();
            if (fRet.Result)
            {
                string strValue = "";
                if (mapResults.TryGetValue("RETURN_STATUS", out strValue) == true)
                {
                    objRet.status = int.Parse(strValue);
                    fRet.status = int.Parse(strValue);
                    // Codes 1 to 4 have messages, so any other non-zero code fails with no
                    // description.
                    if (strValue != "0")
                    {
                        objRet.Result = false;
                        if (strValue == "1")
                            objRet.Description = "Not logon.";
                        else if (strValue == "2")
                            objRet.Description = "old password does not match";
                        else if (strValue == "3")
                            objRet.Description = "new passowrd is too weak.";
                        else if (strValue == "4")
                            objRet.Description = "failed to update the password.";
                    }
                    else
                    {
                        objRet.Result = true;
                        objRet.Description = DictUtil.GetResource("API.Successful");
                    }
                }
                else
                {
                    // A missing status and a transport failure both report the same generic
                    // failure text.
                    objRet.Result = false;
                    objRet.Description = "failed to update the password.";
                }
            }
            else
            {
                objRet.Description = "failed to update the password.";
                objRet.Result = false;
            }

            ActionCallback?.Invoke(objRet);
        }
        /// <summary>
        /// After the base processing, the value is set to true to mark the change as applied.
        /// </summary>
        protected override void GetValueFromServer(FuncResult<bool> fres)
        {
            base.GetValueFromServer(fres);
            fres.ObjValue = true;
        }
    }

}
