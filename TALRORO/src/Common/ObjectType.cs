namespace TALRORO.Common
{
    /// <summary>
    /// Kinds of cloud objects, as ObjItemBase.ObjType holds them.
    /// </summary>
    public enum ObjectType
    {
        FTP_FOLDER = 0,

        FTP_FILE = 1,
    }
}
