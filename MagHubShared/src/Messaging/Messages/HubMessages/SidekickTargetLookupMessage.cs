using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using MessagePack;
using MsgPack.Serialization;

namespace MagHubShared.Messaging.Messages.HubMessages
{
    [SuppressMessage("Minor Code Smell", "S1104:Fields should not have public accessibility", Justification = "Required for MessagePack (Serialization/ObfuScramble)")]
    [Obfuscation(ApplyToMembers = true)]
    [MagHubMessageType(MagHubMessageRootType.HubMessage, 16)]
    [MessagePackObject]
    public class SidekickTargetLookupMessage : IHubMessage
    {
        /// <summary>
        /// The name of the Special Target being Looked Up/Past.  Suppressed warnings are due to Property Name Length.
        /// </summary>
        [MessagePack.Key(1)]
        [SuppressMessage("Microsoft.Performance", "CA1819", MessageId = "Required for MessagePack de/serialization.")]
        public string SpecialName { get; set; }
    }
}
