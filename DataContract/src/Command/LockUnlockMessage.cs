/*
 * Protobuf command describing a lock or unlock event on a file: UNC and server paths, owner and
 * locker, label data, a TransferAction code, and lock, expiration and timestamp times.
 */
using System;
using ProtoBuf;

namespace DataContract.Command
{
    [ProtoContract]
    public class LockUnlockMessage : CommandBase
    {
        [ProtoMember(1)]
        public string Message { get; set; }

        [ProtoMember(2)]
        public TransferAction Action { get; set; }

        [ProtoMember(3)]
        public string LableNames { get; set; }

        [ProtoMember(4)]
        public string LabelDetails { get; set; }

        [ProtoMember(5)]
        public string UNCPath { get; set; }

        [ProtoMember(6)]
        public string ServerPath { get; set; }

        [ProtoMember(7)]
        public string FileOwner { get; set; }

        [ProtoMember(8)]
        public string LockedBy { get; set; }

        /// <summary>
        /// Fields 9 and 10 are serialized through the private backing fields, while field 11 goes
        /// through the TimeStamp property; all three start at the local time when the object is
        /// built.
        /// </summary>
        [ProtoMember(9)]
        private DateTime _lockTime = DateTime.Now;
        public DateTime LockTime
        {
            get { return _lockTime; }
            set { _lockTime = value; }
        }

        [ProtoMember(10)]
        private DateTime _expirationTime = DateTime.Now;
        public DateTime ExpirationTime
        {
            get { return _expirationTime; }
            set { _expirationTime = value; }
        }

        private DateTime _timeStamp = DateTime.Now;
        [ProtoMember(11)]
        public DateTime TimeStamp
        {
            get { return _timeStamp; }
            set { _timeStamp = value; }
        }
    }
}
