/*
 * Hub message type 1 reporting that a client identified by type, unique ID and cluster ID went
 * online or offline. The four fields sit at indices 0 to 3 for both serializers.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using MessagePack;
using MsgPack.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MagHubShared.Messaging.Messages.HubMessages
{
    [SuppressMessage("Minor Code Smell", "S1104:Fields should not have public accessibility", Justification = "Required for MessagePack (De-)Serialization/ObfuScramble")]
    [Obfuscation(ApplyToMembers = true)]
    [MagHubMessageType(MagHubMessageRootType.HubMessage, 1)]
    [MessagePackObject]

    public class ClientOnlineStatusChangeMessage : IHubMessage
    {
        /// <summary>
        /// In JSON this enum is written as its member name instead of a number; the MessagePack
        /// encodings are not affected by this attribute.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        [Key(0)]
        [MessagePackMember(0)]
        public ClientType ClientType { get; set; }

        [MessagePackMember(1)]
        [Key(1)]
        public string ClientUniqueID { get; set; }

        [MessagePackMember(2)]
        [Key(2)]
        public string ClusterID { get; set; }

        [MessagePackMember(3)]
        [Key(3)]
        public bool IsOnline { get; set; }

    }
}
