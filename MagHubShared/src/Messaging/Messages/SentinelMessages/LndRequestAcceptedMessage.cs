/*
 * Returns the three identifiers of an LndRequestMessage (sentinel ID, RequestGuid and
 * MagnetoUniqueID) with no device data. The key order differs from LndRequestMessage, which puts
 * MagnetoUniqueID at key 1 instead of key 2.
 */
using System.Reflection;
using MessagePack;
using MsgPack.Serialization;

namespace MagHubShared.Messaging.Messages.SentinelMessages
{
    [Obfuscation(ApplyToMembers = true)]
    [MagHubMessageType(MagHubMessageRootType.SentinelMessage, 9)]
    [MessagePackObject]
    public class LndRequestAcceptedMessage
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
    }
}
