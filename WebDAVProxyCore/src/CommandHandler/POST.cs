/*
 * Takes a POST by reading the whole request body through CustStream in 256 KB chunks and
 * discarding it, then always replies 200.
 */
using WebDAVProxyCore.Http;

namespace WebDAVProxyCore.CommandHandler
{
    public class POST : CommandHandlerBase
    {
        protected override void Process()
        {
            string requestPath = _request.RequestPath;
            Util.LogUtil.LogInfo("POST " + requestPath);

            CustStream inStream = new CustStream(_request);
            byte[] buffer = new byte[256 * 1024];

            // The loop ends when Read returns zero or less, or early on shutdown. Either way a 200
            // follows.
            while (!TALRORO.Common.WellaNoSystem.Instance.IsShuttingDown)
            {
                int l = inStream.Read(buffer, 0, buffer.Length);
                if (l <= 0)
                {
                    break;
                }
            }                 

            _response.Output200();            

            
        }
    }
}
