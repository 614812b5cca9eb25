/*
 * Protobuf command holding a mapped path, a host with port, a name with a folder flag, and lists
 * of names and paths.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace DataContract.Command
{
    [ProtoContract]
    public class LongPathMessage : CommandBase
    {
            /// <summary>
            /// Both lists are created here, so callers can add to a freshly built message without a
            /// null check.
            /// </summary>
            public LongPathMessage()
            {
                NameList = new List<string>();
                PathList = new List<string>();
            }

            [ProtoMember(1)]
            public string MapPath { get; set; }

            [ProtoMember(2)]
            public string HostWithPort { get; set; }

            [ProtoMember(3)]
            public string Name { get; set; }

            [ProtoMember(4)]
            public bool IsFolder { get; set; }

            [ProtoMember(5)]
            public List<string> NameList { get; set; }

            [ProtoMember(6)]
            public List<string> PathList { get; set; }

        }
}
