/*
 * Progress record for one session, packed at keys 0 to 15. It holds the session's identity,
 * target, trace interval and status, the last ID per data kind, and configuration fields. It
 * shares the five Last...ID counters with MagnetoSessionSyncState through ISessionSyncState, but
 * under different key numbers. The extensions' comparisons never look at its other fields.
 */
using MessagePack;
using MsgPack.Serialization;
using System.Reflection;

namespace MagHubShared.SessionSyncState
{
    [Obfuscation(ApplyToMembers = true)]
    [MessagePackObject]
    public class SentinelSessionSyncState : ISessionSyncState
    {
        [Key(0), MessagePackMember(0)]
        public long SentinelID
        {
            get;
            set;
        }

        [Key(1), MessagePackMember(1)]
        public long SessionID
        {
            get;
            set;
        }

        [Key(2), MessagePackMember(2)]
        public string SessionUniqueID
        {
            get;
            set;
        }

        [Key(3), MessagePackMember(3)]
        public string OriginalTarget
        {
            get;
            set;
        }
        
        /// <summary>
        /// A long, wider than the uint TraceInterval of SampleSetMessageData, so assigning this
        /// value to that one needs an explicit cast.
        /// </summary>
        [Key(4), MessagePackMember(4)]
        public long TraceInterval
        {
            get;
            set;
        }

        [Key(5), MessagePackMember(5)]
        public TraceStatusEnum TraceStatus
        {
            get;
            set;
        }

        [Key(6), MessagePackMember(6)]
        public long LastHostUpdateID
        {
            get;
            set;
        }

        [Key(7), MessagePackMember(7)]
        public long LastRouteID
        {
            get;
            set;
        }

        [Key(8), MessagePackMember(8)]
        public long LastSampleSetID
        {
            get;
            set;
        }

        [Key(9), MessagePackMember(9)]
        public long LastCommentUpdateID
        {
            get;
            set;
        }

        [Key(10), MessagePackMember(10)]
        public long LastExceptionBundleID
        {
            get;
            set;
        }

        /// <summary>
        /// Not one of the five counters the sync extensions read or compare, so config updates do
        /// not affect IsSyncedWith or IsBehind.
        /// </summary>
        [Key(11), MessagePackMember(11)]
        public long LastConfigUpdateID
        {
            get;
            set;
        }

        [Key(12), MessagePackMember(12)]
        public string ConfigurationJSON
        {
            get;
            set;
        }

        [Key(13), MessagePackMember(13)]
        public string ConfigurationID
        {
            get;
            set;
        }

        [Key(14), MessagePackMember(14)]
        public string GenericPacketType
        {
            get;
            set;
        }

        /// <summary>
        /// Nullable, so an unset account packs as nil rather than 0.
        /// </summary>
        [Key(15), MessagePackMember(15)]
        public long? CloudConnectAccountId { get; set; }

        /// <summary>
        /// A shallow copy is enough because every field is a value type or an immutable string.
        /// </summary>
        public SentinelSessionSyncState Clone()
        {
            return (SentinelSessionSyncState)this.MemberwiseClone();
        }
    }
}
