/*
 * Sends an email through the server. The body goes in the POST body, and the subject, recipients,
 * sender and options go in the query string. The body is escaped in 2000-character pieces that are
 * joined back together. The reply is handled by the shared endRequestToServer helper, and
 * GetValueFromServer marks success with true.
 */
using System.Text;
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.Common;
using TALRORO.Common.Util;

namespace TALRORO.APILibrary.API
{
    public class APISendEmail : APIBase<bool>
    {
        string mailTo;
        string strsubject;
        string strbody;
        string clientType;
        string removefooter;
        string email;

        public APISendEmail(string mailto, string subject, string body, string client = "", string _removefooter = "true")
        {
            mailTo = mailto;
            strsubject = subject;
            strbody = body;
            clientType = client;
            removefooter = _removefooter;
        }


        /// <summary>
        /// This overload sets the sender email and leaves the client and removefooter empty, so
        /// "&amp;removefooter=" is sent with no value.
        /// </summary>
        public APISendEmail(string mailto, string subject, string body, string userEmail = "")
        {
            mailTo = mailto;
            strsubject = subject;
            strbody = body;
            email = userEmail;
        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithSessionID("/api/msg/sendemail.aspx");

            StringBuilder sbResult = new StringBuilder();
            //服务器的编译环境必须是UTF-8,这样解码后的字节数才会和一个汉字对应
            int SEND_COUNT = 2000;
            // The body is cut into 2000-character slices that are escaped one at a time. For
            // example, a length of 4500 gives iCount 2 and the slices 0–1999, 2000–3999 and
            // 4000–4499. A length of exactly 4000 gives a final slice that is empty.
            int iCount = strbody.Length / SEND_COUNT;
            for (int i = 0; i <= iCount; i++)
            {
                if (i < iCount)
                    sbResult.Append(strbody.Substring(SEND_COUNT * i, SEND_COUNT).EscapeDataString());
                else
                    sbResult.Append(strbody.Substring(SEND_COUNT * i).EscapeDataString());
            }

            string postString = string.Format("msgBody={0}", sbResult);

            // clientType is turned into a full "&client=..." fragment here, so when it is empty
            // the {2} placeholder adds nothing.
            if (!string.IsNullOrEmpty(clientType))
            {
                clientType = "&client=" + clientType.EscapeDataString();
            }

            if(!string.IsNullOrEmpty(email))
            {
                email = email.EscapeDataString();
            }

            // removefooter is inserted as it is, without escaping. A null sender is formatted as
            // an empty value.
            string strUrlPara = string.Format("&subject={0}&recipients={1}{2}&removefooter={3}&sender={4}", strsubject.EscapeDataString(), mailTo.EscapeDataString(), clientType,removefooter,email);


            BeginSendRequest(url + strUrlPara, postString);
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            endRequestToServer(fRet,null);
        }

        protected override void GetValueFromServer(FuncResult<bool> fres)
        {
            base.GetValueFromServer(fres);
            fres.ObjValue = true;
        }
    }
}
