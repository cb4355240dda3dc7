/*
 * Per-session progress record holding the last ID handled for each kind of session data plus a
 * trace status, packed at keys 0 to 9. Through ISessionSyncState, the extension methods read, set
 * and compare its five Last...ID counters.
 */
using MessagePack;
using MsgPack.Serialization;
using System.Reflection;

namespace MagHubShared.SessionSyncState
{
    [Obfuscation(ApplyToMembers = true)]
    [MessagePackObject]
    public class MagnetoSessionSyncState : ISessionSyncState
    {
        /// <summary>
        /// Key numbers differ from those of SentinelSessionSyncState (SessionID is key 2 here, key
        /// 1 there), so packed bytes of one type cannot be read as the other.
        /// </summary>
        [MessagePackMember(0), Key(0)]
        public long MagnetoSyncStateID
        {
            get;
            set;
        }

        [MessagePackMember(1), Key(1)]
        public long SentinelID
        {
            get;
            set;
        }

        [MessagePackMember(2), Key(2)]
        public long SessionID
        {
            get;
            set;
        }

        [MessagePackMember(3), Key(3)]
        public string SessionUniqueID
        {
            get;
            set;
        }

        [MessagePackMember(4), Key(4)]
        public long LastHostUpdateID
        {
            get;
            set;
        }

        [MessagePackMember(5), Key(5)]
        public long LastRouteID
        {
            get;
            set;
        }

        [MessagePackMember(6), Key(6)]
        public long LastSampleSetID
        {
            get;
            set;
        }

        [MessagePackMember(7), Key(7)]
        public long LastCommentUpdateID
        {
            get;
            set;
        }

        [MessagePackMember(8), Key(8)]
        public long LastExceptionBundleID
        {
            get;
            set;
        }

        [MessagePackMember(9), Key(9)]
        public TraceStatusEnum TraceStatus
        {
            get;
            set;
        }

        /// <summary>
        /// MemberwiseClone copies each field. All fields are numbers, an enum or an immutable
        /// string, so changing the copy never affects the original.
        /// </summary>
        public MagnetoSessionSyncState Clone()
        {
            return (MagnetoSessionSyncState)this.MemberwiseClone();
        }
    }
}
