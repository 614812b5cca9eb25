/*
 * Deletes the requested item after a 404 check for a missing item and a 423 check for a lock the
 * request does not hold; answers 204 on success, or 403 naming the item when the provider refuses.
 */
using TALRORO.WindowsPhoneDataEntities.MOD;
using WebDAVProxyCore.Util;

namespace WebDAVProxyCore.CommandHandler
{
    public class DELETE : CommandHandlerBase
    {
        protected override void Process()
        {
            string requestPath = _request.RequestPath;
            LogUtil.LogInfo("DELETE " + requestPath);

            ObjItem item = storageProvider.GetInfoWithCache(requestPath);
            if (item == null)
            {
                _response.Output404();
                return;
            }
            if (OutputIfLocked(requestPath))
            {
                return;
            }

            if (storageProvider.Delete(requestPath))
            {
                // Expires the LastModified cookie that GET sets for lockable file types, so no
                // cloud time stays tied to the deleted path.
                if (Utility.AllowToLockFile(TALRORO.Common.Util.FileSystemUtil.GetFileExtension(requestPath), _request.GetConstructDataSet(_request.WindowsSSID)))
                {
                    RemoveLastModifiedHeader(requestPath);
                }
                _response.Output204();
            }
            else
            {
                _response.Output403("Cannot delete " + item.ObjName);
            }
        }
    }
}
