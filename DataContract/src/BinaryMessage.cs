/*
 * Protobuf envelope for one command: the command at field 1, a new GUID string as message id, and
 * an optional session id pairing replies with requests.
 */
using System;
using ProtoBuf;

namespace DataContract
{
    [ProtoContract]
    public class BinaryMessage
    {
        [ProtoMember(3)]
        public string MessageID
        {
            get;
            set;
        }

        [ProtoMember(1)]
        public DataContract.Command.CommandBase Command;

        [ProtoMember(4)]
        public string SesID;// just sessionID

        public BinaryMessage()
        {
            MessageID = Guid.NewGuid().ToString();
        }
    }
}
