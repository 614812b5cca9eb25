/*
 * Base type of every command payload. Protobuf subtype tags 100 to 106 let one CommandBase field
 * carry any of the seven listed subclasses. SesID and NotifyClient are not serialized; Setup fills
 * them after a frame is read. CommandFactory keeps a static map from command name to one shared
 * instance per type.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;

namespace DataContract.Command
{
    /// <summary>
    /// A reader maps each tag back to its subclass, so changing a number breaks exchange with peers
    /// that use the old one.
    /// </summary>
    [ProtoContract]
    [ProtoInclude(100, typeof(EncryptionKeyMessage))]
    [ProtoInclude(101, typeof(StopTransfer))]
    [ProtoInclude(102, typeof(TransferItem))]
    [ProtoInclude(103, typeof(LockUnlockMessage))]
    [ProtoInclude(104, typeof(RefreshExplorerMessage))]
    [ProtoInclude(105, typeof(ServiceMonitoringMessage))]
    [ProtoInclude(106, typeof(LongPathMessage))]
    public class CommandBase
    {
        public string SesID
        {
            get;
            set;
        }

        public void Setup(BinaryMessage _binBaseMessage, NotifyClient _notifyClient)
        {
            this.SesID = _binBaseMessage.SesID;
            this.NotifyClient = _notifyClient;
        }

        public NotifyClient NotifyClient;
    }

    public class CommandFactory
    {
        private static Dictionary<string, CommandBase> dictMaps = new Dictionary<string, CommandBase>();

        /// <summary>
        /// Creates one instance of each loaded type assignable to CommandBase, including
        /// CommandBase itself. It keys each instance by its public CommandName value, with null
        /// mapped to the empty string, and a later type with the same name replaces the earlier
        /// one.
        /// </summary>
        private static void Init()
        {
            Type type = typeof(CommandBase);
            var types = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(s => s.GetTypes())
                .Where(p => type.IsAssignableFrom(p));
            if (types != null)
            {
                foreach (var t in types)
                {
                    var path = t.FullName;
                    FieldInfo fieldInfo = t.GetField("CommandName", BindingFlags.Public);
                    var ins = System.Activator.CreateInstance(t);
                    var strCmdName = fieldInfo.GetValue(ins)?.ToString() ?? "";
                    dictMaps[strCmdName] = ins as CommandBase;
                }
            }
        }

        /// <summary>
        /// Returns the stored shared instance rather than a new one; an unknown name throws
        /// NotImplementedException.
        /// </summary>
        public static CommandBase GetCommand(string name)
        {
            CommandBase cb = null;
            if (dictMaps.TryGetValue(name, out cb))
            {
                return cb;
            }
            else
            {
                throw new NotImplementedException("Not implemented " + name);
            }
        }
    }
}
