/*
 * Handles a WebDAV COPY by checking, in a fixed order, the Destination header, the source, an
 * existing destination, the destination's parent folder and any lock on it, answering 400, 404,
 * 412, 409 or 423 at the first failure. Only then does it copy, answering 204 when an item was
 * replaced, 201 with Location when one was made, or 409 when the copy failed.
 */
using TALRORO.WindowsPhoneDataEntities.MOD;
using WebDAVProxyCore.Util;

namespace WebDAVProxyCore.CommandHandler
{
    public class COPY : CommandHandlerBase
    {
        protected override void Process()
        {
            string sourcePath = _request.RequestPath;
            string destinationPath = GetDestinationPath();
            // True unless the header is present and equals "F", so a request without Overwrite may
            // replace an existing destination.
            bool hasOverwrite = GetOverwrite();
            LogUtil.LogInfo("Copy src=" + sourcePath + ", dst=" + destinationPath);

            if (string.IsNullOrEmpty(destinationPath))
            {
                _response.HttpStatusCode = 400;
                _response.HttpStatusDescription = "Destination missing";
                _response.AddHeader("Content-Length", "0");
                _response.OutputHeader("");
                return;
            }
            if (storageProvider.GetInfoWithCache(sourcePath) == null)
            {
                _response.Output404();
                return;
            }
            // Read before the copy, so the answer can tell a replacement (204) from a new item
            // (201).
            bool destExists = storageProvider.GetInfoWithCache(destinationPath) != null;
            if (destExists && !hasOverwrite)
            {
                _response.Output412("Destination exists");
                return;
            }
            if (storageProvider.GetInfoWithCache(Utility.GetParentPath(destinationPath)) == null)
            {
                _response.Output409("Destination folder does not exist");
                return;
            }
            if (OutputIfLocked(destinationPath))
            {
                return;
            }

            if (storageProvider.Copy(sourcePath, destinationPath, hasOverwrite))
            {
                if (destExists)
                {
                    _response.Output204();
                }
                else
                {
                    _response.HttpStatusCode = 201;
                    _response.HttpStatusDescription = "Created";
                    _response.AddHeader("Location", GetFullPath(destinationPath));
                    _response.OutputHeader(string.Empty);
                }
            }
            else
            {
                _response.Output409("Copy failed");
            }
        }
    }
}
