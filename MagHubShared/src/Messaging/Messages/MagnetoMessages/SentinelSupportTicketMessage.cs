using MessagePack;
using MsgPack.Serialization;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace MagHubShared.Messaging.Messages.MagnetoMessages
{
    /// <summary>
    /// A MagHub message a ordering a hop plugin to relay information to trigger a user notification about contacting sherpa support.
    /// NOTE: the property names need exactly match the sherpa side.
    /// </summary>
    [SuppressMessage("Minor Code Smell", "S1104:Fields should not have public accessibility", Justification = "Required for MessagePack Serilization")]
    [Obfuscation(ApplyToMembers = true)]
    [MagHubMessageType(MagHubMessageRootType.SentinelMessage, 12)]
    [MessagePackObject]

    public class SentinelSupportTicketMessage : IMagnetoMessageForSentinel
    {
        [MessagePackMember(0)]
        [Key(0)]
        public long SentinelID { get; set; }

        [MessagePackMember(1)]
        [Key(1)]
        public string MagnetoUniqueID { get; set; }


    }
}
