/*
 * Asks a sentinel to sync one session, sending a request ID and a MagnetoSessionSyncState from the
 * SessionSyncState namespace.
 */
using System.Reflection;
using MagHubShared.SessionSyncState;
using MessagePack;
using MsgPack.Serialization;

namespace MagHubShared.Messaging.Messages.MagnetoMessages
{
    /// <summary>
    /// No MessageDescription attribute is applied, so MagnetoMessageUtil.GetMessageDescription
    /// returns null for this message.
    /// </summary>
    [Obfuscation(ApplyToMembers = true)]
    [MagHubMessageType(MagHubMessageRootType.MagnetoMessage, 7)]
    [MessagePackObject]
    public class SyncSessionRequestMessage : IMagnetoMessageForSentinel, IMagnetoMessageForSession
    {
        [MessagePackMember(0)]
        [Key(0)]
        public long SentinelID { get; set; }

        [MessagePackMember(1)]
        [Key(1)]
        public long SessionID { get; set; }

        [MessagePackMember(2)]
        [Key(2)]
        public string SyncRequestID { get; set; }

        [MessagePackMember(3)]
        [Key(3)]
        public MagnetoSessionSyncState SyncState { get; set; }
    }
}
