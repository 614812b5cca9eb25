/*
 * The process-wide ShareDBFileReader objects the shell extensions use: one for resolving short
 * (8.3) names and the logon check, one for the share and publish questions of the menus.
 */
namespace WebDAV.SQLiteClient
{
    public static class DBShareFileReaderHelper
    {
        private static readonly ShareDBFileReader shareDosFileName = new ShareDBFileReader();
        private static readonly ShareDBFileReader shareFileReader = new ShareDBFileReader();

        public static ShareDBFileReader InstanceShareDosFileName
        {
            get { return shareDosFileName; }
        }

        public static ShareDBFileReader InstanceShareFileReader
        {
            get { return shareFileReader; }
        }
    }
}
