/*
 * Second handshake reply shape. It keeps the connection result and sentinel ID at indices 0 and 1,
 * but index 2 holds a ServerVerificationKey string where the first version holds a sync state
 * array, so bytes of one type do not read as the other.
 */
using MagHubShared.SessionSyncState;
using MessagePack;
using MsgPack.Serialization;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace MagHubShared.Messaging.Messages.HubMessages
{
    [SuppressMessage("Minor Code Smell", "S1104:Fields should not have public accessibility", Justification = "Required for MessagePack (Deserialization/ObfuScramble)")]
    [Obfuscation(ApplyToMembers = true)]
    [MessagePackObject]
    public class SentinelConnectionHandshakeResponseV2
    {
        [Key(0)]
        [MessagePackMember(0)]
        public StreamConnectionResult ConnectionResult { get; set; }

        [Key(1)]
        [MessagePackMember(1)]
        public long SentinelID { get; set; }

        [Key(2)]
        [MessagePackMember(2)]
        public string ServerVerificationKey { get; set; }
    }
}
