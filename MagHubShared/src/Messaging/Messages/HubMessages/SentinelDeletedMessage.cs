/*
 * Hub message type 3 whose single field is a sentinel's long ID, placed at index 0 for both
 * MessagePack-CSharp and MsgPack-Cli.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using MessagePack;
using MsgPack.Serialization;

namespace MagHubShared.Messaging.Messages.HubMessages
{
    [SuppressMessage("Minor Code Smell", "S1104:Fields should not have public accessibility", Justification = "Required for MessagePack (De-)Serialization/ObfuScramble")]
    [Obfuscation(ApplyToMembers = true)]
    [MagHubMessageType(MagHubMessageRootType.HubMessage, 3)]
    [MessagePackObject]
    public class SentinelDeletedMessage : IHubMessage
    {
        [MessagePackMember(0)]
        [Key(0)]
        public long SentinelID { get; set; }
    }
}
