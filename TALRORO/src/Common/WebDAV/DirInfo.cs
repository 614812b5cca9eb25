namespace TALRORO.Common.WebDAV
{
    /// <summary>
    /// A mapped drive: its letter, name, the cloud folder it shows and whose it is (the JSON of the
    /// drive commands uses these names).
    /// </summary>
    public class DirInfo
    {
        public string driveLetter { get; set; }

        public string driveName { get; set; }

        public string cloudPath { get; set; }

        public string driveURL { get; set; }

        public string DriveType { get; set; }

        public string customerID { get; set; }
    }
}
