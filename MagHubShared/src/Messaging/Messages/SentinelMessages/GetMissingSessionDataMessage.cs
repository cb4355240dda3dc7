/*
 * Requests session data from given starting points, as SentinelMessage type 20. The host and route
 * starting IDs are ints, while SendDataCommandRequestMessage uses a long StartObjectID, so
 * starting points above int.MaxValue cannot be expressed here.
 */
using System.Reflection;
using MessagePack;
using MsgPack.Serialization;

namespace MagHubShared.Messaging.Messages.SentinelMessages
{
    [Obfuscation(ApplyToMembers = true)]
    [MagHubMessageType(MagHubMessageRootType.SentinelMessage, 20)]
    [MessagePackObject]
    public class GetMissingSessionDataMessage
    {
        [MessagePackMember(0)]
        [Key(0)]
        public long SessionID { get; set; }

        [MessagePackMember(1)]
        [Key(1)]
        public int StartingHostUpdateId { get; set; }

        [MessagePackMember(2)]
        [Key(2)]
        public int StartingRouteUpdateId { get; set; }

        [MessagePackMember(3)]
        [Key(3)]
        public string RequestId { get; set; }
    }
}
