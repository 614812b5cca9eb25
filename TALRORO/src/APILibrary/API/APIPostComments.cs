/*
 * Posts a rating and comment, with the poster's alias, website, publish flag and stored email
 * address, and reports the outcome as a bool. Everything except the comment text goes in the query
 * string; the comment goes in the POST body. EndRequestToServer updates the transport result in
 * place and passes it to ActionCallback if one is set.
 */
using TALRORO.Common;
using TALRORO.Common.APIUtil;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    public class APIPostComments : APIBase<bool>
    {
        private string Rating;
        private string Comments;
        private string Name;
        private string Url;
        private bool Publish;

        public APIPostComments(string rating, string comments,string name,string url,bool publish)
        {
            Comments = comments;
            Rating = rating;
            Name = name;
            Url = url;
            Publish = publish;
        }

        public override void SendRequestToServer()
        {
            string url = GetUrlWithSessionID(APIURLsPool.API_PostComments, false);
            // Rating is appended without escaping. A null alias, URL or email is sent as empty.
            // Publish is written by bool.ToString, so it reads "True" or "False".
            url += "&Rating=" + Rating + "&Alias=" + UriUtil.EscapeDataString(Name ?? "") + "&WebsiteURL=" + UriUtil.EscapeDataString(Url ?? "")+"&Publish="+Publish.ToString()+"&EmailAddress=" + UriUtil.EscapeDataString(WellaNoSystem.Instance.EmailAddress ?? "");
            // The comment text goes in the POST body, escaped.
            BeginSendRequest(url, "comments=" + UriUtil.EscapeDataString(Comments), null, null, null,"");
        }
        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            if (fRet.Result)
            {
                string status = "";
                if (mapResults.TryGetValue("RETURN_STATUS", out status))
                {
                    // int.Parse throws on non-numeric status text.
                    fRet.status = int.Parse(status);
                    if (status != "0")
                    {
                        fRet.Result = false;
                        // These messages are fixed English strings, not resources. Status 1 means
                        // not logged on, and any other nonzero code, for example 3, gets the
                        // cannot-post message.
                        if (status == "1")
                            fRet.Description = "Not logon.";
                        else
                            fRet.Description = "user cannot post the comments.";
                        fRet.status = StringUtil.StrToInt(status, 0);
                    }
                }
                else
                {
                    // The response was parsed but had no status key.
                    fRet.Result = false;
                    fRet.Description = DictUtil.GetResource("API.ServerUnknowError");
                }
            }
            else
            {
                // On transport failure the outcome stays as set and only the message is replaced.
                fRet.Description = DictUtil.GetResource("API.Network.Error");
            }
            // Status 0 reaches here unchanged, so the transport's successful result is what the
            // caller sees.
            if (ActionCallback != null)
            {
                ActionCallback(fRet);
            }
        }
    }
}
