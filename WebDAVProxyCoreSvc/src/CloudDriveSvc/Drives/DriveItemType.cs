/*
 * Kinds of drive items (ObjItemBase.ObjType: folder 0, file 1) and the kind of access a read or
 * write on the drive makes (ObjItem.OperationType).
 */
namespace CloudDriveSvc.Drives
{
    public static class DriveItemType
    {
        public const int folder = 0;
        public const int file = 1;
    }

    public enum AccessOperation
    {
        /// <summary>Read through an open handle.</summary>
        readAccess = 0,
        /// <summary>Read without a handle from CreateFile (the item is looked up for that read only).</summary>
        readAccessWithoutCreate = 1,
        /// <summary>Write through an open handle.</summary>
        writeAccess = 2
    }
}
