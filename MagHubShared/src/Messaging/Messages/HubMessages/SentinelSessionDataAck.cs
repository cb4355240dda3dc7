/*
 * Acknowledgement record for one session. It holds the sentinel and session long IDs, the session
 * unique ID, and the last IDs of five kinds of session data. It is embedded in
 * SessionDataReceivedAckMessage arrays rather than tagged as a message itself.
 */
using MagHubShared.SessionSyncState;
using MessagePack;
using MsgPack.Serialization;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace MagHubShared.Messaging.Messages.HubMessages
{
    [SuppressMessage("Minor Code Smell", "S1104:Fields should not have public accessibility", Justification = "Required for MessagePack (De-)Serialization/ObfuScramble")]
    [Obfuscation(ApplyToMembers = true)]
    [MessagePackObject]
    public class SentinelSessionDataAck : ISessionSyncState
    {
        [Key(0)]
        [MessagePackMember(0)]
        public long SentinelID { get; set; }

        [Key(1)]
        [MessagePackMember(1)]
        public long SessionID { get; set; }

        [Key(2)]
        [MessagePackMember(2)]
        public string SessionUniqueID { get; set; }

        /// <summary>
        /// These last-ID fields use different indices than the same-named fields in
        /// SentinelRecoverSessionsMessage, so the two types do not share a wire layout.
        /// </summary>
        [Key(3)]
        [MessagePackMember(3)]
        public long LastHostUpdateID { get; set; }

        [Key(4)]
        [MessagePackMember(4)]
        public long LastRouteID { get; set; }

        [Key(5)]
        [MessagePackMember(5)]
        public long LastSampleSetID { get; set; }

        [Key(6)]
        [MessagePackMember(6)]
        public long LastCommentUpdateID { get; set; }

        [Key(7)]
        [MessagePackMember(7)]
        public long LastExceptionBundleID { get; set; }
    }
}
