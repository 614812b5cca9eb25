/*
 * Protobuf command carrying a file name, a new encryption key for that file, a result string and
 * an integer action code, at fields 1 to 4.
 */
using ProtoBuf;

namespace DataContract.Command
{
    [ProtoContract]
    public class EncryptionKeyMessage : CommandBase
    {
        [ProtoMember(1)]
        public string FileName { get; set; }

        [ProtoMember(2)]
        /// <summary>
        /// New Encryption Key for the same file
        /// </summary>
        public string NewKey { get; set; }

        [ProtoMember(3)]
        public string Result { get; set; }

        [ProtoMember(4)]
        public int Action { get; set; }
    }
}
