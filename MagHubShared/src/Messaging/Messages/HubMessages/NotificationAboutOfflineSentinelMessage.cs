/*
 * Hub message type 4 about an offline sentinel. It names the sentinel and a session by long IDs
 * and carries a text message and an IsConfigured flag.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using MessagePack;
using MsgPack.Serialization;

namespace MagHubShared.Messaging.Messages.HubMessages
{
    [SuppressMessage("Minor Code Smell", "S1104:Fields should not have public accessibility", Justification = "Required for MessagePack (De-)Serialization/ObfuScramble")]
    [SuppressMessage("Major Code Smell", "S3993:Course-grained CLR \"attribute\" types should specify an \"AttributeUsageAttribute\"", Justification = "Required for MessagePack (De-)Serialization/ObfuScramble")]
    [Obfuscation(ApplyToMembers = true)]
    [MagHubMessageType(MagHubMessageRootType.HubMessage, 4)]
    [MessagePackObject]
    public class NotificationAboutOfflineSentinelMessage : IHubMessage
    {
        [MessagePackMember(0)]
        [Key(0)]
        public long SentinelID { get; set; }

        [MessagePackMember(1)]
        [Key(1)]
        public long SessionID { get; set; }

        [MessagePackMember(2)]
        [Key(2)]
        public string Message { get; set; }

        /// <summary>
        /// Index 3 is the last index in use. Adding new fields at higher indices keeps the existing
        /// positions stable for both serializers.
        /// </summary>
        [MessagePackMember(3)]
        [Key(3)]
        public bool IsConfigured { get; set; }
    }
}
