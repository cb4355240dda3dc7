/*
 * Updates the configuration of a session on a sentinel by sending a config ID, the config as JSON
 * text and a generic packet type. These are the same three fields CreateNewSessionMessage carries
 * at keys 6 to 8.
 */
using System.Reflection;
using MessagePack;
using MsgPack.Serialization;

namespace MagHubShared.Messaging.Messages.MagnetoMessages
{
    [Obfuscation(ApplyToMembers = true)]
    [MagHubMessageType(MagHubMessageRootType.MagnetoMessage, 6)]
    [MessageDescription("update settings")]
    [MessagePackObject]
    public class SetSettingsMessage : IMagnetoMessageForSentinel, IMagnetoMessageForSession
    {
        [MessagePackMember(0)]
        [Key(0)]
        public long SentinelID { get; set; }

        [MessagePackMember(1)]
        [Key(1)]
        public long SessionID { get; set; }

        [MessagePackMember(2)]
        [Key(2)]
        public string ConfigID { get; set; }

        /// <summary>
        /// The JSON travels as an opaque string, and this class does not check its shape.
        /// </summary>
        [MessagePackMember(3)]
        [Key(3)]
        public string ConfigJson { get; set; }

        [MessagePackMember(4)]
        [Key(4)]
        public string GenericPacketType { get; set; }
    }
}
