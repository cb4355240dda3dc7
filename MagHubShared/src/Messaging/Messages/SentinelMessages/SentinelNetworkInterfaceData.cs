/*
 * Describes one network interface of a sentinel: names, type, status, addresses, wireless signal
 * and noise percentages, SSID, and IPv4 and IPv6 priorities. It is listed in
 * SentinelNetworkInterfaceDataResult.NicData. It uses only integer Key attributes and declares no
 * MessagePackMember indices.
 */
using System;
using MessagePack;
using MsgPack.Serialization;

namespace MagHubShared.Messaging.Messages.SentinelMessages
{
    [MessagePackObject(false)]
    [MagHubMessageType(MagHubMessageRootType.SentinelMessage, 23)]
    public class SentinelNetworkInterfaceData
    {
        [Key(0)]
        public string Name { get; set; }

        [Key(1)]
        public string RawName { get; set; }

        [Key(2)]
        public string Type { get; set; }

        /// <summary>
        /// Key 3 stays assigned to this obsolete field so that keys 4 to 14 keep their positions.
        /// </summary>
        [Obsolete("Not a specific name for IP, use new Gateway and Adapter IP Properties")]
        [Key(3)]
        public string IP { get; set; }

        [Key(4)]
        public string Status { get; set; }

        [Key(5)]
        public string Description { get; set; }

        [Key(6)]
        public string Id { get; set; }

        [Key(7)]
        public bool ConnectedWith { get; set; }

        [Key(8)]
        public int SignalPercentage { get; set; }

        [Key(9)]
        public int NoisePercentage { get; set; }
        
        /// <summary>
        /// Starts at -1, so an interface whose priority is never set sends -1 rather than 0.
        /// </summary>
        [Key(10)]
        public int Ipv4Priority { get; set; } = -1;

        [Key(11)]
        public int Ipv6Priority { get; set; } = -1;
        
        [Key(12)]
        public string GatewayIP { get; set; }
        
        [Key(13)]
        public string AdapterIP { get; set; }
        
        [Key(14)]
        public string Ssid { get; set; }
    }
}
