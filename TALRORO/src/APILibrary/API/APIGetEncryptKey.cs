/*
 * Fetches a key pair for the current session. GetValueFromServer copies the RETURN_PRIVATEKEY and
 * RETURN_PUUBLICKEY entries into an EncryptKeysInfo and puts it on the result. EndRequestToServer
 * hands the response to the base class's endRequestToServer helper.
 */
using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
	public class APIGetEncryptKey : APIBase<EncryptKeysInfo>
    {
        public override void SendRequestToServer()
        {
            string url = base.GetBaseUrlWithSessionID(APIURLsPool.API_GetPrivateKey);

            base.BeginSendRequest(url,"");
        }
        protected override void EndRequestToServer(FuncResult<bool> fRet) 
		{
			endRequestToServer(fRet);
		}
		protected override void GetValueFromServer(FuncResult<EncryptKeysInfo> fres)
		{
			base.GetValueFromServer(fres);
			string privateKey = string.Empty;
			string publicKey = string.Empty;
			// TryGetValue sets the out value to null when a key is missing, so either key can end
			// up null rather than empty.
			mapResults.TryGetValue("RETURN_PRIVATEKEY", out privateKey);
			mapResults.TryGetValue("RETURN_PUUBLICKEY", out publicKey);
			EncryptKeysInfo encryKeysInfo = new EncryptKeysInfo { PrivateKey = privateKey, PublicKey = publicKey };
			fres.ObjValue = encryKeysInfo;
		}
	}
}
