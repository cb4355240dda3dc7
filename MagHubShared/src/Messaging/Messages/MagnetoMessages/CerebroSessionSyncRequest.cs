/*
 * Magneto message type 20 asking for a session sync, identified by the session unique ID, the
 * hub's sentinel ID and a RequestId. The indices run from 0 to 2 for both serializers.
 */
using MessagePack;
using MsgPack.Serialization;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace MagHubShared.Messaging.Messages.MagnetoMessages
{
    [SuppressMessage("Minor Code Smell", "S1104:Fields should not have public accessibility", Justification = "Required for MessagePack (De-)Serialization/ObfuScramble")]
    [Obfuscation(ApplyToMembers = true)]
    [MagHubMessageType(MagHubMessageRootType.MagnetoMessage, 20)]
    [MessagePackObject]
    public class CerebroSessionSyncRequest
    {
        [MessagePackMember(0)]
        [Key(0)]
        public string SessionUniqueId { get; set; }

        [MessagePackMember(1)]
        [Key(1)]
        public long HubSentinelId { get; set; }

        [MessagePackMember(2)]
        [Key(2)]
        public string RequestId { get; set; }
    }
}
