/*
 * Magneto message type 10 carrying an array of MagnetoSessionSyncState acknowledgements.
 * RegisteredSessionsMessage uses the same element type, so one state array can fill either
 * message.
 */
using MagHubShared.SessionSyncState;
using MessagePack;
using MsgPack.Serialization;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace MagHubShared.Messaging.Messages.MagnetoMessages
{
    [SuppressMessage("Minor Code Smell", "S1104:Fields should not have public accessibility", Justification = "Required for MessagePack (De-)Serialization/ObfuScramble")]
    [Obfuscation(ApplyToMembers = true)]
    [MagHubMessageType(MagHubMessageRootType.MagnetoMessage, 10)]
    [MessagePackObject]
    public class SessionSyncAckMessage
    {
        [MessagePackMember(0)]
        [Key(0)]
        public MagnetoSessionSyncState[] AckedSyncStates { get; set; }
    }
}
