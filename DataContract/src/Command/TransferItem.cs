/*
 * Protobuf command describing one transfer or notification. It carries the item id, the object
 * name, path, total and done sizes, a TransferAction, and progress, speed, status and message. It
 * also holds transfer and remaining time, and the process id, name, command line and parent name,
 * with a write-intent flag. TransferAction also serves as the action code of LockUnlockMessage,
 * and its members are sent as integers.
 */
using System;
using ProtoBuf;

namespace DataContract.Command
{
    [ProtoContract]
    public class TransferItem : CommandBase
    {
        [ProtoMember(2)]
        public string TransferItemID { get; set; }

        [ProtoMember(3)]
        public string ObjName { get; set; }

        [ProtoMember(4)]
        public string ObjPath { get; set; }

        /// <summary>
        /// Sizes are longs, so objects larger than 2 GB fit.
        /// </summary>
        [ProtoMember(5)]
        public long ObjSize { get; set; }

        [ProtoMember(6)]
        public long ObjDoneSize { get; set; }

        [ProtoMember(7)]
        public TransferAction Action { get; set; }

        [ProtoMember(8)]
        public double Precentage { get; set; }

        [ProtoMember(9)]
        public string Speed { get; set; }

        [ProtoMember(10)]
        public int Status { get; set; }

        [ProtoMember(11)]
        public string Message { get; set; }


        private DateTime _transferTime = DateTime.Now;
        [ProtoMember(12)]
        public DateTime TransferTime
        {
            get { return _transferTime; }
            set { _transferTime = value; }
        }

        [ProtoMember(13)]
        public long RemainingTime { get; set; }

        [ProtoMember(14)]
        public int ProcessId{ get; set; }

        [ProtoMember(15)]
        public string ProcessName { get; set; }

        [ProtoMember(16)]
        public string ProcessCommandLine { get; set; }

        [ProtoMember(17)]
        public string ParentProcessName { get; set; }

        [ProtoMember(18)]
        public bool IsWriteIntent{ get; set; }
    }

    [ProtoContract]
    public enum TransferAction
    {
        /// <summary>
        /// Members count up from Upload = 0, so Lock is 5 and UnLock is 30; inserting a member
        /// anywhere but the end shifts every later number that peers rely on.
        /// </summary>
        Upload = 0,
        Download,
        Delete,
        Copy,
        Move,
        Lock,
        Unlock,
        PROPFIND,
        Error,
        Warning,
        LockByOther,
        UnlockByOther,
        LockOwner,
        UnlockOwner,
        NeedReopenFile,
        ShowOverwriteMessage,
        ErrorPasswordMessage,
        CheckIfLockedFileIsClosed,
        File,
        Disconnect,
        MessageBox,
        MessageBoxError,
        CloudFileChanged,
        ShowWarning,
        ShowMessage,
        UpdateQueueItem,
        ActionCloudConflict,
        ActionNewLocalFileFailed,
        SelfLock,
        SelfUnLock,
        UnLock

    }

    /// <summary>
    /// Values of TransferItem.Status (0 is idle).
    /// </summary>
    public static class TransferStatus
    {
        public const int TransferInProgress = 1;
    }
}
