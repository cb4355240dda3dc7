/*
 * Hub message type 24 pairing a RequestId and a SessionUniqueId with a Successful flag. Its
 * indices start at 1, so MessagePack-CSharp's integer-keyed array leaves slot 0 empty.
 */
using MessagePack;
using MsgPack.Serialization;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace MagHubShared.Messaging.Messages.HubMessages
{
    [SuppressMessage("Minor Code Smell", "S1104:Fields should not have public accessibility", Justification = "Required for MessagePack Deserilization")]
    [Obfuscation(ApplyToMembers = true)]
    [MagHubMessageType(MagHubMessageRootType.HubMessage, 24)]
    [MessagePackObject]
    public class CerebroSessionSyncLockAcquired
    {
        [MessagePackMember(1)]
        [Key(1)]
        public string RequestId { get; set; }
        [MessagePackMember(2)]
        [Key(2)]
        public string SessionUniqueId { get; set; }
        [MessagePackMember(3)]
        [Key(3)]
        public bool Successful { get; set; }

    }
}
