using TALRORO.WindowsPhoneDataEntities.MOD;
using WebDAVProxyCore.CommandHandler.Entity;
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
            LockInfo blocking = GetBlockingLock(requestPath);
            if (blocking != null)
            {
                _response.HttpStatusCode = 423;
                _response.HttpStatusDescription = "Locked-" + blocking.LockOwner;
                _response.AddHeader("Content-Length", "0");
                _response.OutputHeader("");
                return;
            }

            if (storageProvider.Delete(requestPath))
            {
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
