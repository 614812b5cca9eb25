namespace TelnoVo
{
    /// <summary>
    /// Command numbers of the desktop app's socket for a quick share link ("Get a link"); the
    /// payload is the one of the reshare command, "f|permission|objID|path".
    /// </summary>
    public class ApplicationSocket
    {
        public enum SOCKET_CMD : int
        {
            SOCKET_CMD_ADD_WEBDAV_SERVER = 15,
            SOCKET_CMD_EDIT_WEBDAV_SERVER = 16,
        }
    }
}
