/*
 * One set of latency samples linked to a route through RouteID, with keys 0 to 5 shared by both
 * MessagePack libraries.
 */
using MessagePack;
using MsgPack.Serialization;
using System.Reflection;

namespace MagHubShared.Messaging.Messages.SentinelMessages
{
    [Obfuscation(ApplyToMembers = true)]
    [MessagePackObject]
    public class SampleSetMessageData : ISentinelMessageIncrementingData, ILowPriorityMessage
    {
        [MessagePackMember(0), Key(0)]
        public long ObjectID
        {
            get;
            set;
        }

        [MessagePackMember(1), Key(1)]
        public long RouteID
        {
            get;
            set;
        }

        /// <summary>
        /// Packed as raw bytes, so each entry holds 0 to 255; nothing here interprets the values.
        /// </summary>
        [MessagePackMember(2), Key(2)]
        public byte[] Latencies
        {
            get;
            set;
        }

        /// <summary>
        /// A long, not a DateTime, so its unit is not fixed by this class.
        /// </summary>
        [MessagePackMember(3), Key(3)]
        public long SampleSetDateTime
        {
            get;
            set;
        }

        [MessagePackMember(4), Key(4)]
        public bool IsStartTrace
        {
            get;
            set;
        }

        [MessagePackMember(5), Key(5)]
        public uint TraceInterval
        {
            get;
            set;
        }
    }
}
