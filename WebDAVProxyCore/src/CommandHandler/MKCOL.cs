/*
 * Handles a WebDAV MKCOL request. It splits the request path into a parent path and a final name,
 * asks the storage provider to create that directory, and maps the creation result to an HTTP
 * status.
 */
using WebDAVProxyCore.Util;
using WebDAVProxyCore.CommandHandler.Entity;
using DataContract.Command;
using DataContract;

namespace WebDAVProxyCore.CommandHandler
{
    public class MKCOL : CommandHandlerBase
    {
        protected override void Process()
        {
            string requestPath = _request.RequestPath;
            string parentPath = Utility.GetParentPath(requestPath);
            string name=Utility.GetThisName(requestPath);
            string content = _request.ReadWholeBodyContent();

            EnumCreateDirResult result = storageProvider.CreateDirectory(parentPath, name);
            switch (result)
            {
                // A reserved system name is reported as not found rather than forbidden, and
                // PermissionDenied below gets the same 404.
                case EnumCreateDirResult.SystemReserved:
                    _response.Output404();
                    return;
                case EnumCreateDirResult.Conflict:
                    _response.Output409();
                    return;
                case EnumCreateDirResult.Successful:
                    //Success
                    _response.HttpStatusCode = 201;
                    _response.HttpStatusDescription = "Created";
                    // The Location header, built from the request path, tells the client where the
                    // new collection is. The 201 response carries headers only, with an empty
                    // body.
                    _response.AddHeader("Location", GetFullPath(requestPath));
                    _response.OutputHeader(string.Empty);
                    return;
                case EnumCreateDirResult.PermissionDenied:
                    _response.Output404();
                    return;

            }
            
        }
    }
}
