/*
 * Numbers the error states a queue item can record, with zero meaning no error and six further
 * codes.
 */
namespace WebDAV.SQLiteClient
{
    public enum ENUM_QUEUE_ITEM_ERROR_STATUS
    {
        enum_no_error = 0,
        enum_disk_full = 1,
        enum_network = 2,
        enum_copy = 3,
        enum_APIUpload = 4,
        enum_UploadException = 5,
        enum_no_space = 6
    }
}
