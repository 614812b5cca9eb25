namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    /// <summary>
    /// Base of every API call: the codes the calls and their callers share.
    /// </summary>
    public abstract class APICommandBase
    {
        /// <summary>
        /// Object type as the server sends it in OBJTYPE.
        /// </summary>
        public enum ObjType
        {
            ObjFolder = 0,
            ObjFile = 1
        }

        public enum ObjTypeEnum
        {
            Folder = 0,
            File = 1
        }

        /// <summary>
        /// fetchMethod of GetFolderFileList.
        /// </summary>
        public enum FileFolderListFetchMethod
        {
            ParentFolder = 0
        }
    }
}
