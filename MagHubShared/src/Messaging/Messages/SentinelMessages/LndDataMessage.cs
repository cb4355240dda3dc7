/*
 * Carries local network discovery results for one request, identified by sentinel ID, RequestGuid
 * and MagnetoUniqueID, as an array of LndDeviceData entries. SidekickTargetLookupResultMessage
 * also uses LndDeviceData.
 */
using System.Reflection;
using MessagePack;
using MsgPack.Serialization;

namespace MagHubShared.Messaging.Messages.SentinelMessages
{
    [Obfuscation(ApplyToMembers = true)]
    [MagHubMessageType(MagHubMessageRootType.SentinelMessage, 10)]
    [MessagePackObject]
    public class LndDataMessage
    {
        [MessagePackMember(0)]
        [Key(0)]
        public long SentinelID { get; set; }

        [MessagePackMember(1)]
        [Key(1)]
        public string RequestGuid { get; set; }

        [MessagePackMember(2)]
        [Key(2)]
        public string MagnetoUniqueID { get; set; }

        [MessagePackMember(3)]
        [Key(3)]
        public LndDeviceData[] LndDevices { get; set; }
    }

    /// <summary>
    /// A device record with no message type attribute, found in this document only nested inside
    /// arrays of other messages.
    /// </summary>
    [Obfuscation(ApplyToMembers = true)]
    [MessagePackObject]
    public class LndDeviceData
    {
        [MessagePackMember(0)]
        [Key(0)]
        public string IP { get; set; }

        [MessagePackMember(1)]
        [Key(1)]
        public string MacVendorInfo { get; set; }

        [MessagePackMember(2)]
        [Key(2)]
        public string MacAddress { get; set; }

        /// <summary>
        /// Sent as a single-precision float, and this class fixes no unit for it.
        /// </summary>
        [MessagePackMember(3)]
        [Key(3)]
        public float ResponseLatency { get; set; }

        /// <summary>
        /// These are arrays, so one device can list several discovery protocols and descriptions.
        /// </summary>
        [MessagePackMember(4)]
        [Key(4)]
        public string[] DiscoveryProtocols { get; set; }

        [MessagePackMember(5)]
        [Key(5)]
        public string[] Descriptions { get; set; }

        [MessagePackMember(6)]
        [Key(6)]
        public string Hostname { get; set; }
    }
}
