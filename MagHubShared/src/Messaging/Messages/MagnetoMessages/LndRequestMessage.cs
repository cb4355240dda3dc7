/*
 * Asks a sentinel to run local network discovery, naming the requester and a request GUID. Four
 * flags choose the protocols: subnet ping, SSDP, Zeroconf and ARP.
 */
using System.Reflection;
using MessagePack;
using MsgPack.Serialization;

namespace MagHubShared.Messaging.Messages.MagnetoMessages
{
    [Obfuscation(ApplyToMembers = true)]
    [MagHubMessageType(MagHubMessageRootType.MagnetoMessage, 8)]
    [MessageDescription("view local network discovery devices")]
    [MessagePackObject]
    public class LndRequestMessage : IMagnetoMessageForSentinel
    {
        /// <summary>
        /// Only the sentinel interface is implemented, so unlike the session messages there is no
        /// SessionID.
        /// </summary>
        [MessagePackMember(0)]
        [Key(0)]
        public long SentinelID { get; set; }

        [MessagePackMember(1)]
        [Key(1)]
        public string MagnetoUniqueID { get; set; }

        /// <summary>
        /// LndStopMessage, LndRequestAcceptedMessage and LndDataMessage carry a RequestGuid field
        /// of the same name.
        /// </summary>
        [MessagePackMember(2)]
        [Key(2)]
        public string RequestGuid { get; set; }

        [MessagePackMember(3)]
        [Key(3)]
        public bool UseProtocolSubnetPing { get; set; }

        [MessagePackMember(4)]
        [Key(4)]
        public bool UseProtocolSsdp { get; set; }

        [MessagePackMember(5)]
        [Key(5)]
        public bool UseProtocolZeroconf { get; set; }

        [MessagePackMember(6)]
        [Key(6)]
        public bool UseProtocolArp { get; set; }
    }
}
