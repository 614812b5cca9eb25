/*
 * Registers a new user. The user name goes in the URL, and the user name, password, email,
 * security key and device id go in the POST body. The shared endRequestToServer helper handles the
 * reply, and GetValueFromServer turns RETURN_NEEDCONFIRM into the bool value.
 * GenerateSignupUniqueIDandSecureKey produces the device id and security key pair that the
 * constructor takes.
 */
using System;
using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.Common.Util.Encryption;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// 创建用户类
    /// </summary>
    public class APISignup : APIBase<bool>
    {
        /// <summary>
        /// 用户名
        /// </summary>
        protected string username;
        /// <summary>
        /// 密码
        /// </summary>
        protected string password;
        /// <summary>
        /// 邮箱地址
        /// </summary>
        protected string EmailAddress;
        /// <summary>
        /// Security key and device id, usually taken from GenerateSignupUniqueIDandSecureKey.
        /// </summary>
        private string SecurityKey;
        private string DeviceID;
        protected APISignup()
            : base()
        {
        }
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="name">用户名</param>
        /// <param name="pass">密码</param>
        /// <param name="Email">邮箱地址</param>
        public APISignup(string name, string pass, string Email, string securityKey, string deviceID)
            : base()
        {
            username = name;
            password = pass;
            EmailAddress = Email;
            SecurityKey = securityKey;
            DeviceID = deviceID;
        }


        public override void SendRequestToServer()
        {
            string url = GetBaseUrl(APIURLsPool.API_CreatNewUser, true);

            // The user name is sent in the query string as well as in the body.
            url += string.Format("&user={0}",
               username.EscapeDataString());

            //postString为主文体,其他参数都包含在url里面
            string postString = string.Format("username={0}&password={1}&email={2}&SecurityKey={3}&DeviceID={4}", username.EscapeDataString(), password.EscapeDataString(), EmailAddress.EscapeDataString(), SecurityKey.EscapeDataString(), DeviceID);

            BeginSendRequest(url, postString, null, null, null, "");
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            endRequestToServer(fRet, null);
        }

        protected override void GetValueFromServer(FuncResult<bool> fres)
        {
            base.GetValueFromServer(fres);

            // Result is true either way. ObjValue is false when the account still needs
            // confirmation and true when it does not. Each description falls back to a literal
            // when its resource lookup returns empty.
            if (mapResults["RETURN_NEEDCONFIRM"].StrToBool(false))
            {
                fres.Description = DictUtil.GetResource("API.NeedConfirm");
                if (string.IsNullOrEmpty(fres.Description))
                    fres.Description = "NeedConfirm";
                fres.Result = true;
                fres.ObjValue = false;
            }
            else
            {
                fres.Description = DictUtil.GetResource("API.NotLogOn");
                if (string.IsNullOrEmpty(fres.Description))
                    fres.Description = "NoNeedConfirm";

                fres.Result = true;
                fres.ObjValue = true;
            }
        }



        /// <summary>
        /// Uses the current UTC month (1–12) as the position where SecretKey is inserted into the
        /// device id, then hashes the result with SHA. For example, month 3 and id "ABCDEFG" give
        /// "ABC" + key + "DEFG". An id no longer than the month is doubled instead. Returns
        /// {DeviceID, securityKey}, and the key changes when the UTC month changes.
        /// </summary>
        public static string[] GenerateSignupUniqueIDandSecureKey()
        {
            string DeviceID = UACCheckUtil.GetMachineDeviceID("WIN_DMT_");
            int iKey = 0;

            DateTime time = DateTime.Now;
            time = time.ToUniversalTime();
            iKey = time.Month;

            string str1 = DeviceID;
            if (str1.Length > iKey)
            {
                str1 = str1.Substring(0, iKey) + SecretKey + str1.Substring(iKey);
            }
            else
            {
                str1 = str1 + DeviceID;
            }
            string securityKey = StringUtil.EncryptStringBySHA(str1);
            return new string[] { DeviceID, securityKey };
        }

        static string SecretKey = "YOUR_SECRET_KEY";
    }
}
