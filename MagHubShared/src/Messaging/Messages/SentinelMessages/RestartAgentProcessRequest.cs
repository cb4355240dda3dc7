/*
 * SentinelMessage type 27 for an agent process restart, carrying only a RequestId and no sentinel
 * or session ID.
 */
using System.Reflection;
using MessagePack;
using MsgPack.Serialization;

namespace MagHubShared.Messaging.Messages.SentinelMessages
{
    [Obfuscation(ApplyToMembers = true)]
    [MagHubMessageType(MagHubMessageRootType.SentinelMessage, 27)]
    [MessagePackObject]
    public class RestartAgentProcessRequest
    {
        [MessagePackMember(0)]
        [Key(0)]
        public string RequestId { get; set; }
    }
}
