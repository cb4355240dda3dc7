/*
 * Reply listing a sentinel's network interfaces as SentinelNetworkInterfaceData entries with a
 * RequestId, sent as SentinelMessage type 24.
 */
using MessagePack;
using MsgPack.Serialization;

namespace MagHubShared.Messaging.Messages.SentinelMessages
{
    [MessagePackObject(false)]
    [MagHubMessageType(MagHubMessageRootType.SentinelMessage, 24)]
    public class SentinelNetworkInterfaceDataResult
    {
        [Key(0)]
        public SentinelNetworkInterfaceData[] NicData { get; set; }
        
        [Key(1)]
        public string RequestId { get; set; }
    }
}
