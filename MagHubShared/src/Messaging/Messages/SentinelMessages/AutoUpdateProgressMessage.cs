/*
 * SentinelMessage type 21, carrying a single free-text progress string with no session or sentinel
 * identifiers.
 */
using System.Reflection;
using MessagePack;
using MsgPack.Serialization;

namespace MagHubShared.Messaging.Messages.SentinelMessages
{
    [Obfuscation(ApplyToMembers = true)]
    [MagHubMessageType(MagHubMessageRootType.SentinelMessage, 21)]
    [MessagePackObject]
    public class AutoUpdateProgressMessage
    {
        [MessagePackMember(0)]
        [Key(0)]
        public string ProgressMessage { get; set; }
    }
}
