/*
 * Hub message type 2 naming a deleted session by sentinel ID, session ID and session unique ID,
 * together with a SessionDeleteReason value.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using MessagePack;
using MsgPack.Serialization;

namespace MagHubShared.Messaging.Messages.HubMessages
{
    [SuppressMessage("Minor Code Smell", "S1104:Fields should not have public accessibility", Justification = "Required for MessagePack (De-)Serialization/ObfuScramble")]
    [Obfuscation(ApplyToMembers = true)]
    [MagHubMessageType(MagHubMessageRootType.HubMessage, 2)]
    [MessagePackObject]
    public class SessionDeletedMessage : IHubMessage
    {
        [MessagePackMember(0)]
        [Key(0)]
        public long SentinelID { get; set; }

        [MessagePackMember(1)]
        [Key(1)]
        public long SessionID { get; set; }

        [MessagePackMember(2)]
        [Key(2)]
        public string SessionUniqueID { get; set; }

        /// <summary>
        /// Both peers must share the same SessionDeleteReason definition to read this field
        /// consistently.
        /// </summary>
        [MessagePackMember(3)]
        [Key(3)]
        public SessionDeleteReason Reason { get; set; }
    }
}
