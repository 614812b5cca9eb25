/*
 * Protobuf command with a message, server path, host and a flag for refreshing the path list, at
 * fields 1 to 4.
 */
using ProtoBuf;

namespace DataContract.Command
{
    [ProtoContract]
    public class RefreshExplorerMessage : CommandBase
    {
        [ProtoMember(1)]
        public string Message { get; set; }

        [ProtoMember(2)]
        public string ServerPath { get; set; }

        [ProtoMember(3)]
        public string Host { get; set; }
        
        [ProtoMember(4)]
        public bool IsRefreshPathList { get; set; }
    }
}
