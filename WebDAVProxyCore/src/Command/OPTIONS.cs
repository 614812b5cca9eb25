/*
 * Answers OPTIONS from the local cache when possible; otherwise relays it.
 */
namespace WebDAVProxyCore.Command
{
    public class OPTIONS : CommandBase
    {
        protected override void Process()
        {
            if (!base.CheckAndSendLocalCache())
            {
                RelayRequest(true);
            }
        }
    }
}
