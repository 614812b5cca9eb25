namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    public enum DataSourceType
    {
        Cloud = 0,
        Local = 1
    }

    public enum PermissionLevel
    {
        NoPermission = 0,
        ThumbnailView = 10,
        LargeViewOnly = 20,
        OriginalViewOnly = 30,
        ViewCommentAndRate = 40,
        CommentAndRate = 50,
        UploadAndAdd = 60,
        UploadAndEdit = 65,
        FullAccess = 70,
        // the level that may change a file's content (the drive's write check)
        Modify = UploadAndEdit
    }

    public enum SyncStatus
    {
        SYNCED = 0,
        PUT = 100,
        PUT_OVERWRITE = 101,
        DELETED = 200,
        COPY_SRC = 300,
        COPY_DST = 301,
        MOVE_SRC = 400,
        MOVE_DST = 401,
        MKCOL = 500,
        UNLOCK = 600,
        UPDATE = 700,
        CREATE_NEW_FILE = 800,
        WRITING = 900,
        // a file written through the drive, waiting for its upload
        UPLOADING = 1000
    }
}
