/*
 * Deletes one file or one folder on the server. The constructor stores the path in one of two
 * fields, and the request sends both fields escaped, with a '|' separator. The RETURN_STATUS of
 * the reply is mapped onto a new result object that goes to ActionCallback.
 */
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.Common.Util;

namespace TALRORO.APILibrary.API
{
    public class APIDelete : APIBase<bool>
    {
        private string FilePath = "";
        private string FolderPath = "";

        /// <summary>
        /// Only one field receives Path and the other stays an empty string, so the query always
        /// carries both keys; for example, a folder gives folderPath=&lt;escaped
        /// path&gt;&amp;filePath=.
        /// </summary>
        public APIDelete(string Path, bool IsFolder)
        {
            if (IsFolder)
            {
                this.FolderPath = Path;
            }
            else
            {
                this.FilePath = Path;
            }
        }

        public override void SendRequestToServer()
        {
            string requestUrlString = this.GetBaseUrlWithSessionID(APIURLsPool.API_Delete, false);
            string queryString = string.Format("folderPath={0}&filePath={1}&separator=|", TALRORO.Common.Util.UriUtil.EscapeDataString(this.FolderPath), TALRORO.Common.Util.UriUtil.EscapeDataString(this.FilePath));
            this.BeginSendRequest(requestUrlString + "&" + queryString, "", null, null, null, "");
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            // A fresh result is built for the callback rather than reusing fRet, so the outcome
            // and description below come only from this method.
            FuncResult<bool> fres = new FuncResult<bool>();
            if (fRet.Result)
            {
                string ret = "";
                if (this.mapResults.TryGetValue("RETURN_STATUS", out ret))
                {
                    // The status is copied onto both objects, and a non-numeric value makes
                    // int.Parse throw.
                    fres.status = int.Parse(ret);
                    fRet.status = int.Parse(ret);
                    if (ret != "0")
                    {
                        // Any nonzero status fails; codes 1 to 4 get a specific message, and other
                        // codes leave Description unset.
                        fres.Result = false;
                        if (ret == "1")
                        {
                            fres.Description = DictUtil.GetResource("API.NotLogOn");
                        }
                        else if (ret == "2")
                        {
                            fres.Description = DictUtil.GetResource("API.Delete_NotFind");
                        }
                        else if (ret == "3")
                        {
                            fres.Description = DictUtil.GetResource("API.Delete_Failed");
                        }
                        else if (ret == "4")
                        {
                            fres.Description = DictUtil.GetResource("API.Permission");
                        }
                    }
                    else
                    {
                        fres.Result = true;
                        fres.Description = DictUtil.GetResource("API.Successful");
                    }
                }
                else
                {
                    fres.Result = false;
                    fres.Description = DictUtil.GetResource("API.Error");
                }
            }
            else
            {
                // On transport failure the caller sees the transport's own description, not a
                // delete message.
                fres.Description = fRet.Description;
                fres.Result = false;
            }
            if (this.ActionCallback != null)
            {
                this.ActionCallback(fres);
            }
        }
    }
}
