using MessagePack;
using MsgPack.Serialization;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace MagHubShared.Messaging.Messages.HubMessages
{
    [SuppressMessage("Minor Code Smell", "S1104:Fields should not have public accessibility", Justification = "Required for MessagePack (De-)Serialization/ObfuScramble")]
    [Obfuscation(ApplyToMembers = true)]
    [MagHubMessageType(MagHubMessageRootType.HubMessage, 20)]
    [MessagePackObject]
    public class SentinelStopSessionsSyncMessage
    {

        /// <summary>
        /// The Database ID of the sessions to stop.
        /// </summary>
        [MessagePackMember(0)]
        [Key(0)]
        public long[] SessionsToStop { get; set; }

        /// <summary>
        /// A unique identifier to identify a request/response pair of messages.
        /// This allows Hub to know if a session stop sync is complete.
        /// </summary>
        [MessagePackMember(1)]
        [Key(1)]
        public string RequestId { get; set; }
    }
}
