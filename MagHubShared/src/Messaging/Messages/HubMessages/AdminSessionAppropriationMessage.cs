/*
 * Hub message tagged HubMessage type 7, naming a sentinel and a session by long IDs with a
 * Disabled flag. Each property carries a MessagePack-CSharp Key and a MsgPack-Cli
 * MessagePackMember with the same index, so both serializers use one field order.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using MessagePack;
using MsgPack.Serialization;

namespace MagHubShared.Messaging.Messages.HubMessages
{
    [SuppressMessage("Minor Code Smell", "S1104:Fields should not have public accessibility", Justification = "Required for MessagePack (De-)Serialization/ObfuScramble")]
    [Obfuscation(ApplyToMembers = true)]
    [MagHubMessageType(MagHubMessageRootType.HubMessage, 7)]
    [MessagePackObject]
    public class AdminSessionAppropriationMessage : IHubMessage
    {
        [MessagePackMember(0)]
        [Key(0)]
        public long SentinelID { get; set; }

        [MessagePackMember(1)]
        [Key(1)]
        public long SessionID { get; set; }

        [MessagePackMember(2)]
        [Key(2)]
        public bool Disabled { get; set; }
    }
}
