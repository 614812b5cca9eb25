/*
 * Answers a WebDAV UNLOCK: the token from the Lock-Token header goes with the request path to the
 * storage provider. No token gives 400, a release gives 204 and a refusal gives 409.
 */
using WebDAVProxyCore.Util;

namespace WebDAVProxyCore.CommandHandler
{
    public class UNLOCK : CommandHandlerBase
    {
        protected override void Process()
        {
            string requestPath = _request.RequestPath;
            string token = ParseLockToken(_request.ReadHeadValue("Lock-Token"));
            LogUtil.LogInfo("UNLOCK " + requestPath + ", token=" + token);

            if (string.IsNullOrEmpty(token))
            {
                _response.HttpStatusCode = 400;
                _response.HttpStatusDescription = "Lock-Token missing";
                // Content-Length 0 marks the empty body, so a kept-alive connection can carry the
                // client's next request.
                _response.AddHeader("Content-Length", "0");
                _response.OutputHeader("");
                return;
            }
            if (storageProvider.UnLock(requestPath, token))
            {
                _response.Output204();
            }
            else
            {
                _response.Output409("The lock token does not match a lock of this file");
            }
        }
    }
}
