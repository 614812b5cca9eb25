/*
 * Protobuf command that tells the peer to stop, pause, resume or cancel the transfer named by
 * TransferItemID. It is stamped with the local time at creation.
 */
using System;
using ProtoBuf;

namespace DataContract.Command
{
    [ProtoContract]
    public class StopTransfer : CommandBase
    {
        public StopTransfer()
        {
        }

        [ProtoMember(1)]
        public string TransferItemID { get; set; }

        [ProtoMember(2)]
        public StopAction TransStopAct { get; set; }

        private DateTime _transferTime = DateTime.Now;
        [ProtoMember(3)]
        public DateTime TransferTime
        {
            get { return _transferTime; }
            set { _transferTime = value; }
        }
    }

    //0 stop, 1 pause, 2 resume, 3 transfer cancel
    [ProtoContract]
    public enum StopAction
    {
        /// <summary>
        /// Values go on the wire as integers: Stop is 0, then 1, 2 and 3 in order, so reordering
        /// changes their meaning for peers.
        /// </summary>
        Stop = 0,
        Pause,
        Resume,
        TransferCancel
    }
}
