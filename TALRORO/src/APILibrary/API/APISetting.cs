/*
 * Fetches client settings from the software-update endpoint and reads the optional
 * RETURN_ENABLETHIRDSSO flag into a Settings object. No RETURN_STATUS check is made, so any
 * transport success gives Result true. A transport failure sets only a network-error description.
 */
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.Common;
using TALRORO.Common.Util;

namespace TALRORO.APILibrary.API
{
    public class APISetting : APIBase<Settings>
    {
        private const string RET_ENABLETHIRDSSO = "RETURN_ENABLETHIRDSSO";
        public APISetting()
            : base()
        {
        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrl(APIURLsPool.API_UpdateSoftWare, true);
             
            BeginSendRequest(url, "");
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            FuncResult<Settings> objRet = new FuncResult<Settings>();
            if (fRet.Result)
            {
                objRet.Result = true;

                Settings obj = new Settings();
                // When the flag is absent, Settings keeps its default. A value that cannot be
                // parsed falls back to false through StrToBool.
                if (mapResults.ContainsKey(RET_ENABLETHIRDSSO))
                {
                    string stES = mapResults[RET_ENABLETHIRDSSO];
                    obj.ENABLETHIRDSSO = stES.StrToBool(false);
                }
                objRet.ObjValue = obj;
            }
            else
            {
                objRet.Description = DictUtil.GetResource("API.Network.Error");
            }
            if (ActionCallback != null)
                this.ActionCallback(objRet);
        }
    }
}
