using MagHubShared.SessionSyncState;
using MessagePack;
using MsgPack.Serialization;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace MagHubShared.Messaging.Messages.HubMessages
{
    /// <summary>
    /// A message from the hub with session start up information for a session.
    /// </summary>
    [Obfuscation(ApplyToMembers = true)]
    [MagHubMessageType(MagHubMessageRootType.HubMessage, 21)]
    [MessagePackObject]
    [SuppressMessage("Minor Code Smell", "S1104:Fields should not have public accessibility", Justification = "Required for MessagePack (De-)Serialization/ObfuScramble")]
    public class SentinelRecoverSessionsMessage : ISessionSyncState
    {
        /// <summary>
        /// A unique identifier to identify a request/response pair of messages.
        /// </summary>
        [MessagePackMember(0)]
        [Key(0)]
        public string RequestId { get; set; }

        /// <summary>
        /// The GUID of the sentinel we're actively connected to
        /// </summary>
        [MessagePackMember(1)]
        [Key(1)]
        public string SentinelUniqueID { get; set; }

        /// <summary>
        /// The Sentinel's Database Number
        /// </summary>
        [MessagePackMember(2)]
        [Key(2)]
        public long SentinelID { get; set; }

        /// <summary>
        /// The GUID of the Session to be started
        /// </summary>
        [MessagePackMember(3)]
        [Key(3)]
        public string SessionUniqueID { get; set; }

        /// <summary>
        /// The Session's Database Number
        /// </summary>
        [MessagePackMember(4)]
        [Key(4)]
        public long SessionID { get; set; }

        /// <summary>
        /// The target passed for a normal Session, or the Base64-Encoded Active Directory Identifier for an AD Session.
        /// </summary>
        [MessagePackMember(6)]
        [Key(6)]
        public string OriginalTarget { get; set; }

        /// <summary>
        /// The Trace Interval for the Session, in ms.
        /// </summary>
        [MessagePackMember(7)]
        [Key(7)]
        public uint TraceInterval { get; set; }

        /// <summary>
        /// Generic Packet Related
        /// The Bub ConfigID used for a Generic Packet Session.
        /// </summary>
        [MessagePackMember(8)]
        [Key(8)]
        public string ConfigID { get; set; }

        /// <summary>
        /// Generic Packet Related
        /// The Json forthe Session's Configuration.
        /// </summary>
        [MessagePackMember(9)]
        [Key(9)]
        public string ConfigJson { get; set; }


        /// <summary>
        /// The Generic Packet Type ("SSTap" or "NVGRE")
        /// </summary>
        [MessagePackMember(10)]
        [Key(10)]
        public string GenericPacketType { get; set; }


        [MessagePackMember(11)]
        [Key(11)]
        public long LastSampleSetID { get; set; }


        [MessagePackMember(12)]
        [Key(12)]
        public long LastCommentUpdateID { get; set; }

        [MessagePackMember(13)]
        [Key(13)]
        public long LastRouteID { get; set; }


        [MessagePackMember(14)]
        [Key(14)]
        public long LastHostUpdateID { get; set; }
        [MessagePackMember(15)]
        [Key(15)]
        public long LastExceptionBundleID { get; set; }
    }
}
