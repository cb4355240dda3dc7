/*
 * Magneto message type 25 pairing a RequestId with a session unique ID. Its indices start at 1,
 * which leaves slot 0 of MessagePack-CSharp's array empty and matches the first two fields of
 * CerebroSessionSyncLockAcquired.
 */
using MessagePack;
using MsgPack.Serialization;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace MagHubShared.Messaging.Messages.MagnetoMessages
{
    [SuppressMessage("Minor Code Smell", "S1104:Fields should not have public accessibility", Justification = "Required for MessagePack Deserilization")]
    [Obfuscation(ApplyToMembers = true)]
    [MagHubMessageType(MagHubMessageRootType.MagnetoMessage, 25)]
    [MessagePackObject]
    public class CerebroSessionUptoDate
    {
        [MessagePackMember(1)]
        [Key(1)]
        public string RequestId { get; set; }
        [MessagePackMember(2)]
        [Key(2)]
        public string SessionUniqueId { get; set; }
    }
}
