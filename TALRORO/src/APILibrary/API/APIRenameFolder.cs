/*
 * Renames a folder through the same endpoint used to create or edit folders. It sends the folder's
 * current path and the new name as query parameters with an empty body. The base class handles the
 * reply.
 */
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.Common;
using TALRORO.Common.Util;
namespace TALRORO.APILibrary.API
{
    public class APIRenameFolder : APINewEditFolder
    {
        ObjItemBase editObj;
        string NewName;
        public APIRenameFolder(ObjItemBase obj, string subFolderName)
            : base(obj, subFolderName)
        {
            editObj = obj;
            NewName = subFolderName;
        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithSessionID(APIURLsPool.API_NewEditFolder);

            string postString = string.Format("folderPath={0}&newFolderName={1}", editObj.ObjPath.EscapeDataString(), NewName.EscapeDataString());

            // Description and caption are sent only when they are not null, so leaving them null
            // omits those parameters entirely.
            if (editObj.ObjDescr != null)
                postString += "&folderDescr=" + editObj.ObjDescr.EscapeDataString();

            if( editObj.ObjCaption != null )
                postString += "&folderCaption=" + editObj.ObjCaption.EscapeDataString();
            

            BeginSendRequest( url+"&" + postString, "");
        }

    }
}
