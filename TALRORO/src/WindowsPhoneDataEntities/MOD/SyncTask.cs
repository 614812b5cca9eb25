/*
 * Holds one sync task as public fields with no change notification; SyncDir, SyncType, Status and
 * Enabled are plain ints with no checks on their range.
 */
using System;

namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    public class SyncTask
    {
        public long TaskID;
        public long CreatorID;
        public String TaskName;
        public DateTime CreateTime;
        public DateTime ModifyTime;
        public String RemotePath;
        public String LocalPath;
        public int SyncDir;
        public int SyncType;
        public DateTime LastSyncTime;
        public int Status;
        public int Enabled;
    }
}
