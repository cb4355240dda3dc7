/*
 * Describes a request to close one session on one sentinel, carrying the sentinel ID, the session
 * ID and an Options integer whose values are not defined in this class.
 */
using System.Reflection;
using MessagePack;
using MsgPack.Serialization;

namespace MagHubShared.Messaging.Messages.MagnetoMessages
{
    [Obfuscation(ApplyToMembers = true)]
    [MagHubMessageType(MagHubMessageRootType.MagnetoMessage, 4)]
    [MessageDescription("close session")]
    [MessagePackObject]
    public class CloseMessage : IMagnetoMessageForSentinel, IMagnetoMessageForSession
    {
        /// <summary>
        /// Each MessagePackMember index equals its Key index, so the MsgPack.Serialization and
        /// MessagePack libraries use the same field positions, and renumbering one would break
        /// peers that read the other.
        /// </summary>
        [MessagePackMember(0)]
        [Key(0)]
        public long SentinelID { get; set; }

        [MessagePackMember(1)]
        [Key(1)]
        public long SessionID { get; set; }

        [MessagePackMember(2)]
        [Key(2)]
        public int Options { get; set; }
    }
}
