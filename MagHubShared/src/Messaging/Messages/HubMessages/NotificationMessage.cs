/*
 * Hub message type 15 whose only serialized content is a Type string at index 1. The parameterless
 * constructor lets a deserializer create an empty instance before it sets Type.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using MessagePack;
using MsgPack.Serialization;

namespace MagHubShared.Messaging.Messages.HubMessages
{
    [Obfuscation(ApplyToMembers = true)]
    [MagHubMessageType(MagHubMessageRootType.HubMessage, 15)]
    [MessagePackObject]
    public class NotificationMessage
    {
        public NotificationMessage()
        {

        }

        public NotificationMessage(string type)
        {
            Type = type;
        }

        [MessagePack.Key(1)]
        [SuppressMessage(
            "Microsoft.Performance",
            "CA1819",
            MessageId = "Required for MessagePack (De-)Serialization/ObfuScramble.")]
        public string Type { get; set; }

        /// <summary>
        /// Static, so MessagePack does not serialize it. It is a named Type value that can be
        /// passed to the string constructor.
        /// </summary>
        public static string CloudConnectAccountUpdated = "CloudConnectAccountUpdated";
    }
}
