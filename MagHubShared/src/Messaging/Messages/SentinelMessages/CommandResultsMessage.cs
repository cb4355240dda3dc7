/*
 * Generic result reply, SentinelMessage type 19, made of a success flag, the result as JSON text
 * and a RequestId. Its keys 0 to 2 match those of SendDataCommandResultsMessage in order.
 */
using System.Reflection;
using MessagePack;
using MsgPack.Serialization;

namespace MagHubShared.Messaging.Messages.SentinelMessages
{
    [Obfuscation(ApplyToMembers = true)]
    [MagHubMessageType(MagHubMessageRootType.SentinelMessage, 19)]
    [MessagePackObject]
    public class CommandResultsMessage : IResultMessage
    {
        [MessagePackMember(0)]
        [Key(0)]
        public bool Success { get; set; }

        [MessagePackMember(1)]
        [Key(1)]
        public string MessageResultJson { get; set; }

        [MessagePackMember(2)]
        [Key(2)]
        public string RequestId { get; set; }
    }
}
