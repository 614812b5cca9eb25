namespace TALRORO.Common
{
    /// <summary>
    /// Permission levels of ObjItemBase.Permission: at ReadOnlyNotAllowToRead or below, a file may be
    /// listed but not changed.
    /// </summary>
    public enum FilePermissions
    {
        NoPermission = 0,

        ReadOnlyNotAllowToRead = 1,

        ReadOnly = 2,

        ReadWrite = 6,

        FullControl = 7,
    }
}
