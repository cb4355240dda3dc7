/*
 * Carries a heartbeat interval as a TimeSpan, as SentinelMessage type 11, and leaves the encoding
 * of TimeSpan to each serializer.
 */
using System;
using System.Reflection;
using MessagePack;
using MsgPack.Serialization;

namespace MagHubShared.Messaging.Messages.SentinelMessages
{
    [Obfuscation(ApplyToMembers = true)]
    [MagHubMessageType(MagHubMessageRootType.SentinelMessage, 11)]
    [MessagePackObject]
    public class SetHeartbeatIntervalMessage
    {
        [MessagePackMember(0)]
        [Key(0)]
        public TimeSpan Interval { get; set; }
    }
}
