/*
 * Returns an array of SentinelSessionSyncState values with a RequestId, as SentinelMessage type
 * 18. The state type comes from the SessionSyncState namespace, as does the
 * MagnetoSessionSyncState in SyncSessionRequestMessage.
 */
using System.Reflection;
using MagHubShared.SessionSyncState;
using MessagePack;
using MsgPack.Serialization;

namespace MagHubShared.Messaging.Messages.SentinelMessages
{
    [Obfuscation(ApplyToMembers = true)]
    [MagHubMessageType(MagHubMessageRootType.SentinelMessage, 18)]
    [MessagePackObject]
    public class SentinelSyncStateResultsMessage
    {
        [MessagePackMember(0)]
        [Key(0)]
        public SentinelSessionSyncState[] SyncStates { get; set; }

        [MessagePackMember(1)]
        [Key(1)]
        public string RequestId { get; set; }
    }
}
