using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using MessagePack;
using MsgPack.Serialization;

namespace MagHubShared.Messaging.Messages.HubMessages
{
    /// <inheritdoc cref="IHubMessage" />
    [SuppressMessage("Minor Code Smell", "S1104:Fields should not have public accessibility", Justification = "Required for MessagePack (Serialization/ObfuScramble)")]
    [Obfuscation(ApplyToMembers = true)]
    [MagHubMessageType(MagHubMessageRootType.HubMessage, 12)]
    [MessagePackObject]

    public class ClientDetailsRequestMessage : IHubMessage
    {
        /// <summary>
        /// Timestamp of the Message
        /// </summary>
        [Key(1)]
        public DateTime Timestamp { get; set; }
    }
}
