/*
 * Hub message type 6 reporting the result of a session sync. It holds the session's long ID, a
 * Successful flag, an error message and the sync request ID it answers. It also implements
 * ILowPriorityMessage, imported from the sentinel message namespace.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using MagHubShared.Messaging.Messages.SentinelMessages;
using MessagePack;
using MsgPack.Serialization;

namespace MagHubShared.Messaging.Messages.HubMessages
{
    [SuppressMessage("Minor Code Smell", "S1104:Fields should not have public accessibility", Justification = "Required for MessagePack (De-)Serialization/ObfuScramble")]
    [Obfuscation(ApplyToMembers = true)]
    [MagHubMessageType(MagHubMessageRootType.HubMessage, 6)]
    [MessagePackObject]
    public class SessionSyncCompletedMessage : IHubMessage, ILowPriorityMessage
    {
        [MessagePackMember(0)]
        [Key(0)]
        public long SessionID { get; set; }

        [MessagePackMember(1)]
        [Key(1)]
        public bool Successful { get; set; }

        [MessagePackMember(2)]
        [Key(2)]
        public string ErrorMessage { get; set; }


        [MessagePackMember(3)]
        [Key(3)]
        public string SyncRequestID { get; set; }
    }
}
