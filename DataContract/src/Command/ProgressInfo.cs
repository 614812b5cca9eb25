/*
 * Protobuf type whose CommandName reads and writes the static Tag, so setting it on one instance
 * changes it for every instance.
 */
using ProtoBuf;

namespace DataContract.Command
{
    [ProtoContract]
    public class ProgressInfo
    {
        public static string Tag = "PROINFO";

        [ProtoMember(1)]
        public string CommandName
        {
            get
            {
                return Tag;
            }
            set
            {
                Tag = value;
            }
        }
    }
}
