/*
 * Hub message type 22 pairing a sentinel's long ID at index 0 with a RequestId string at index 1,
 * the same indices in both serializers.
 */
using MessagePack;
using MsgPack.Serialization;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace MagHubShared.Messaging.Messages.HubMessages
{
    [SuppressMessage("Minor Code Smell", "S1104:Fields should not have public accessibility", Justification = "Required for MessagePack (De-)Serialization/ObfuScramble")]
    [Obfuscation(ApplyToMembers = true)]
    [MagHubMessageType(MagHubMessageRootType.HubMessage, 22)]
    [MessagePackObject]
    public class SentinelRequestSessionListMessage
    {
        [MessagePackMember(0)]
        [Key(0)]
        public long SentinelID { get; set; }
        [MessagePackMember(1)]
        [Key(1)]
        public string RequestId { get; set; }
    }
}
