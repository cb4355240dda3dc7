/*
 * Asks a sentinel to stop local network discovery, using the same three identifying fields at the
 * same keys 0 to 2 as LndRequestMessage but without its protocol flags.
 */
using System.Reflection;
using MessagePack;
using MsgPack.Serialization;

namespace MagHubShared.Messaging.Messages.MagnetoMessages
{
    [Obfuscation(ApplyToMembers = true)]
    [MagHubMessageType(MagHubMessageRootType.MagnetoMessage, 9)]
    [MessageDescription("stop local network discovery")]
    [MessagePackObject]
    public class LndStopMessage : IMagnetoMessageForSentinel
    {
        [MessagePackMember(0)]
        [Key(0)]
        public long SentinelID { get; set; }

        [MessagePackMember(1)]
        [Key(1)]
        public string MagnetoUniqueID { get; set; }

        [MessagePackMember(2)]
        [Key(2)]
        public string RequestGuid { get; set; }
    }
}
