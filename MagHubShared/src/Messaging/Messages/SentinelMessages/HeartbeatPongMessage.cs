/*
 * Heartbeat reply, SentinelMessage type 22, holding one timestamp as a long, while
 * SetHeartbeatIntervalMessage uses a TimeSpan.
 */
using System.Reflection;
using MessagePack;
using MsgPack.Serialization;

namespace MagHubShared.Messaging.Messages.SentinelMessages
{
    [Obfuscation(ApplyToMembers = true)]
    [MagHubMessageType(MagHubMessageRootType.SentinelMessage, 22)]
    [MessagePackObject]
    public class HeartbeatPongMessage
    {
        [MessagePackMember(0)]
        [Key(0)]
        public long UnixTimestampInMS { get; set; }
    }
}
