using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using MessagePack;
using MsgPack.Serialization;

namespace MagHubShared.Messaging.Messages.HubMessages
{
    /// <inheritdoc cref="IHubMessage" />
    [SuppressMessage("Minor Code Smell", "S1104:Fields should not have public accessibility", Justification = "Required for MessagePack (Serialization/ObfuScramble)")]
    [Obfuscation(ApplyToMembers = true)]
    [MagHubMessageType(MagHubMessageRootType.HubMessage, 14)]
    [MessagePackObject]
    public class DeactivateClientMessage : IHubMessage
    {
        /// <summary>
        /// Determines if the Client should be uninstalled
        /// </summary>
        [MessagePack.Key(1)]
        public bool ShouldUninstall { get; set; }
    }
}
