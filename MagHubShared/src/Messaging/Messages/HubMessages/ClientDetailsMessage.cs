using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System;
using MessagePack;
using MsgPack.Serialization;

namespace MagHubShared.Messaging.Messages.HubMessages
{
    /// <inheritdoc cref="IHubMessage" />
    [SuppressMessage("Minor Code Smell", "S1104:Fields should not have public accessibility", Justification = "Required for MessagePack (Serialization/ObfuScramble)")]
    [Obfuscation(ApplyToMembers = true)]
    [MagHubMessageType(MagHubMessageRootType.HubMessage, 10)]
    [MessagePackObject]

    public class ClientDetailsMessage : IHubMessage
    {
        /// <summary>
        /// Timestamp of the Message
        /// </summary>
        [MessagePackMember(0)]
        [Key(0)]
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// The GUID of the Client
        /// </summary>
        [MessagePackMember(1)]
        [Key(1)]
        [SuppressMessage("Microsoft.Performance", "CA1819", MessageId = "Required for MessagePack de/serialization.")]
        public string UniqueID { get; set; }

        /// <summary>
        /// The Client's current Platform.
        /// </summary>
        [MessagePackMember(2)]
        [Key(2)]
        public ClientPlatform Platform { get; set; }

        /// <summary>
        /// The Client's Current Version Number
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1819", MessageId = "Required for MessagePack de/serialization.")]
        [MessagePackMember(3)]
        [Key(3)]
        public string Version { get; set; }

        /// <summary>
        /// Whether the Background Service is running in conjunction with this Client.
        /// </summary>
        [MessagePackMember(4)]
        [Key(4)]
        public bool ServiceRunning { get; set; }

        /// <summary>
        /// The Windows Computer Identifier, if the <see cref="Platform"/> is Windows
        /// </summary>
        [MessagePackMember(5)]
        [Key(5)]
        [SuppressMessage("Microsoft.Usage", "CA2214:Do not call overridable methods in constructors", Justification = "Required for MessagePack de/serialization.")]
        [SuppressMessage("Microsoft.Performance", "CA1819", MessageId = "Required for MessagePack de/serialization.")]
        public string MachineID { get; set; }

        /// <summary>
        /// The name of the physical computer that the client is on.
        /// </summary>
        [MessagePackMember(6)]
        [Key(6)]
        [SuppressMessage("Microsoft.Performance", "CA1819", MessageId = "Required for MessagePack de/serialization.")]
        public string MachineName { get; set; }

        /// <summary>
        /// The serialized Microsoft.VisualStudio.RemoteControl.SystemInformation
        /// </summary>
        [MessagePackMember(7)]
        [Key(7)]
        [SuppressMessage("Microsoft.Usage", "CA2214:Do not call overridable methods in constructors", Justification = "Required for MessagePack de/serialization.")]
        [SuppressMessage("Microsoft.Performance", "CA1819", MessageId = "Required for MessagePack de/serialization.")]
        public string ClientDetails { get; set; }

    }
}
