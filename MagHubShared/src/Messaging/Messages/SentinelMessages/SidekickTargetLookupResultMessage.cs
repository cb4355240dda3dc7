/*
 * Returns looked-up target devices as LndDeviceData records, the type LndDataMessage uses, along
 * with a SpecialName string and no sentinel ID or request GUID.
 */
using System.Reflection;
using MessagePack;
using MsgPack.Serialization;

namespace MagHubShared.Messaging.Messages.SentinelMessages
{
    [Obfuscation(ApplyToMembers = true)]
    [MagHubMessageType(MagHubMessageRootType.SentinelMessage, 17)]
    [MessagePackObject]
    public class SidekickTargetLookupResultMessage
    {
        [MessagePackMember(0)]
        [Key(0)]
        public LndDeviceData[] LndDevices { get; set; }

        [MessagePackMember(1)]
        [Key(1)]
        public string SpecialName { get; set; }
    }
}
