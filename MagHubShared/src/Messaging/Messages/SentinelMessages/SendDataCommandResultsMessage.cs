/*
 * Result of a data command, with the IResultMessage fields at keys 0 to 2 in the same order as
 * CommandResultsMessage, plus a nested BatchUpdateMessage at key 3 for the returned data.
 */
using System.Reflection;
using MessagePack;
using MsgPack.Serialization;

namespace MagHubShared.Messaging.Messages.SentinelMessages
{
    [Obfuscation(ApplyToMembers = true)]
    [MagHubMessageType(MagHubMessageRootType.SentinelMessage, 26)]
    [MessagePackObject]
    public class SendDataCommandResultsMessage : IResultMessage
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
        
        [MessagePackMember(3)]
        [Key(3)]
        public BatchUpdateMessage BatchMessage { get; set; }
    }
}
