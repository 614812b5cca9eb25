/*
 * Kinds of the file-I/O trace events the lock engine records (CFileIOCreateTraceData), and the two
 * ways a drive can be mapped: through the WebDAV redirector or as a local (Dokan) drive.
 */
namespace WebDAVProxyCoreSvc.AutoFileLocking
{
    public enum DMTFileIOEvent
    {
        Create,
        Read,
        Write,
        Cleanup,
        Close,
        Delete,
        Rename
    }

    public enum DMTMapDriveType
    {
        WebDAV,
        Local
    }
}
