using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System;
using MessagePack;
using MsgPack.Serialization;

namespace MagHubShared.Messaging.Messages.HubMessages
{
    /// <inheritdoc cref="IHubMessage" />
    [SuppressMessage("Minor Code Smell", "S1104:Fields should not have public accessibility", Justification = "Required for MessagePack (Serialization/ObfuScramble)")]
    [SuppressMessage("Major Code Smell", "S3993:Course-grained CLR \"attribute\" types should specify an \"AttributeUsageAttribute\"", Justification = "Required for MessagePack (Serialization/ObfuScramble)")]
    [Obfuscation(ApplyToMembers = true)]
    [MagHubMessageType(MagHubMessageRootType.HubMessage, 11)]
    [MessagePackObject]
    public class ClientVersionInstallerMessage : IHubMessage
    {
        /// <summary>
        /// Timestamp of the Message
        /// </summary>
        [MessagePackMember(0)]
        [Key(0)]
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// The Version of the Installer
        /// </summary>
        [Key(1)]
        [SuppressMessage("Microsoft.Performance", "CA1819", MessageId = "Required for MessagePack de/serialization.")]
        public string Version { get; set; }

        /// <summary>
        /// The Client's current Platform.
        /// </summary>
        [Key(2)]
        public ClientPlatform Platform { get; set; }

        /// <summary>
        /// The Bytes of the actual installation file, in a Serialized Dictionary.
        /// </summary>
        [Key(3)]
        [SuppressMessage("Microsoft.Usage", "CA2214:Do not call overridable methods in constructors", Justification = "")]
        [SuppressMessage("Microsoft.Performance", "CA1819", MessageId = "Required for MessagePack de/serialization.")]
        public byte[] FileBytes { get; set; }

        /// <summary>
        /// The check of the number of BYTES in the donwload
        /// </summary>
        [Key(4)]
        public long FileByteCheck { get; set; }
    }
}
