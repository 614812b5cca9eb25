/*
 * Relays folder creation, then clears the parent's depth-1 PROPFIND cache so listings show the new
 * folder.
 */
namespace WebDAVProxyCore.Command
{
    public class MKCOL : CommandBase
    {
        protected override void Process()
        {
            RelayRequest(false);
            string parentpath = Util.Utility.GetParentPath(_request.RequestPath);
            _reqCache.ClearFolderPROPFINDCacheWithDepth1(parentpath);
        }
    }
}
