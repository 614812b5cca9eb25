/*
 * Checks the software-update API for the given version and reports the newest Win32 version and
 * its download URL as a WebDAVUpdateModel through ActionCallback. Every path, including network
 * failure, ends in one callback with a new FuncResult.
 */
using System;

using TALRORO.APILibrary.MOD;
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.Common;
using TALRORO.Common.Util;



namespace TALRORO.APILibrary.API
{
    public class API_UpdateWebDAV : APIBase<WebDAVUpdateModel>
    {
        private string _version;

        public API_UpdateWebDAV(string version)
        {
            _version = version;
        }

        public override void SendRequestToServer()
        {
            string url = this.GetBaseUrl(APIURLsPool.API_UpdateSoftWare, true) + "&version=" + this._version;
            this.BeginSendRequest(url, "");
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            FuncResult<WebDAVUpdateModel> fr = new FuncResult<WebDAVUpdateModel>();

            if (fRet.Result)
            {
                string retValue = "";
                // DMT_WIN32 carries the version. An empty value is reported with the network error
                // message, and a missing key with the unknown-server-error message.
                if (mapResults.TryGetValue("DMT_WIN32", out retValue))
                {

                    //正常情况
                    if (string.IsNullOrEmpty(retValue)) // Fail
                    {
                        fr.Result = false;
                        fr.Description= DictUtil.GetResource("API.Network.Error");
                    }
                    else   // Successful
                    {
                        fr.Result = true;

                        // The download URL sits under a key made of the prefix plus the version;
                        // for example, version "2.1" is read from "DMT_WIN322.1". This key is read
                        // with the indexer rather than TryGetValue.
                        string vlaue = mapResults["DMT_WIN32" + retValue];
                        WebDAVUpdateModel m= new WebDAVUpdateModel();
                        m.Version = retValue;
                        m.DownloadUrl = vlaue;
                        fr.ObjValue = m;
                    }
                }
                else
                {                   
                    fr.Result = false;
                    fr.Description=DictUtil.GetResource("API.ServerUnknowError");
                }
            }
            else
            {
                fr.Result = false;
                fr.Description =DictUtil.GetResource("API.Network.Error");
            }

            if (null != ActionCallback)
            {     
                ActionCallback(fr);
            }
        }
    }
}
