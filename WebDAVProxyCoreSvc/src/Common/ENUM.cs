/*
 * Where a drive item's data comes from when the storage provider opens its cache file
 * (ObjItem.OperationType): API, a read with no handle of its own (AccessOperation.readAccessWithoutCreate,
 * the stream is closed after the read); FileSystem, a file the drive creates (its DB row is written
 * with it). And the item kinds of ObjItemBase.ObjType.
 */
namespace TALRORO.WindowsPhoneDataEntities.ENUM
{
    public enum ENUM_MyntDataSource
    {
        API = 1,
        FileSystem = 3
    }

    public enum FT_ObjType
    {
        FOLDER = 0,
        FILE = 1
    }
}
