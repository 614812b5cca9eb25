/*
 * Plain data holder for one queued file operation: command, source, destination and mapped cloud
 * paths, size, owner and path ids, status codes, retry counters and the requesting process. No
 * member has logic beyond get and set, so any rules on these values live in the code that reads
 * and writes them.
 */
using System;
using SQLite;

namespace WebDAV.SQLiteClient
{
    public class QueueItem
    {

        private string command;
        private DateTime createTime;
        private DateTime modifyTime;

        private string cloudPath;
        /// <summary>
        /// A public field that is also the backing store of MappedCloudPath, so a write through
        /// either one is seen by both.
        /// </summary>
        public string mappedCloudPath;
        private string localPath;
        private string destPath;
        private long size;
        private long currentUserID;
        private long cloudPathID;
        private int status;
        private int objType;

        private ENUM_QUEUE_ITEM_ERROR_STATUS errorStatus;


        public string Command
        {
            get { return command; }
            set { this.command = value; }
        }
        
        public DateTime CreateTime
        {
            get { return createTime; }
            set { this.createTime = value; }
        }
        
        public DateTime ModifyTime
        {
            get { return modifyTime; }
            set { this.modifyTime = value; }
        }
        
        public string CloudPath
        {
            get { return cloudPath; }
            set { this.cloudPath = value; }
        }

        public string MappedCloudPath
        {
            get { return mappedCloudPath; }
            set { this.mappedCloudPath = value; }
        }

        public string LocalPath
        {
            get { return localPath; }
            set { this.localPath = value; }
        }
        public string DestPath
        {
            get { return destPath; }
            set { this.destPath = value; }
        }
        
        public long Size
        {
            get { return size; }
            set { this.size = value; }
        }
        
        public long CurrentUserID
        {
            get { return currentUserID; }
            set { this.currentUserID = value; }
        }
        
        /// <summary>
        /// Reads and writes cloudPathID; the property name differs from the field name.
        /// </summary>
        public long PathID
        {
            get { return cloudPathID; }
            set { this.cloudPathID = value; }
        }
        
        public int Status
        {
            get { return status; }
            set { this.status = value; }
        }
        
        public int ObjType
        {
            get { return objType; }
            set { this.objType = value; }
        }

        public string WinSSID { set; get; }

        public int TriedTimes { set; get; }

        /// <summary>
        /// Typed as object, so readers must cast it back to whatever type the producer stored.
        /// </summary>
        public object Parameters { set; get; }
      
        /// <summary>
        /// Holds the enum's zero value until assigned.
        /// </summary>
        public ENUM_QUEUE_ITEM_ERROR_STATUS ErrorStatus
        {
            get { return errorStatus; }
            set { this.errorStatus = value; }
        }

        /// <summary>
        /// DateTime.MinValue until set; TriedTimes and NumberOfErrors likewise start at 0.
        /// </summary>
        public DateTime NextRetryTime { set; get; }
        
        public int NumberOfErrors { set; get; }

        public int ProcessID { set; get; }
        public string ProcessName { set; get; }

        /// <summary>
        /// Starts as Guid.Empty, the same value default(Guid) gives.
        /// </summary>
        private Guid openID = Guid.Empty;
        public Guid OpenID
        {
            get { return openID; }
            set { this.openID = value; }
        }        
    }
}
