/*
 * Hub message type 19 carrying an array of session sync states to start and a RequestId. Each
 * array element is serialized by the SentinelSessionSyncState type's own attributes.
 */
using MagHubShared.SessionSyncState;
using MessagePack;
using MsgPack.Serialization;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace MagHubShared.Messaging.Messages.HubMessages
{
    [SuppressMessage("Minor Code Smell", "S1104:Fields should not have public accessibility", Justification = "Required for MessagePack Serilization")]
    [Obfuscation(ApplyToMembers = true)]
    [MagHubMessageType(MagHubMessageRootType.HubMessage, 19)]
    [MessagePackObject]
    public class SentinelStartSessionsSyncMessage
    {
        [MessagePackMember(0)]
        [Key(0)]
        public SentinelSessionSyncState[] SessionsToStart { get; set; }
        [MessagePackMember(1)]
        [Key(1)]
        public string RequestId { get; set; }
    }
}
