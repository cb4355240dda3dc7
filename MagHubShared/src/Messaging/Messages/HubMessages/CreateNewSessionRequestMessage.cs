/*
 * Hub message type 5 requesting a new session. It identifies the request, the sentinel, the
 * session and the magneto, and gives a target description, a trace interval, a config ID, config
 * JSON and a generic packet type. The sentinel and the session each appear twice: once as a string
 * unique ID and once as a long ID.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using MessagePack;
using MsgPack.Serialization;

namespace MagHubShared.Messaging.Messages.HubMessages
{
    [SuppressMessage("Minor Code Smell", "S1104:Fields should not have public accessibility", Justification = "Required for MessagePack (De-)Serialization/ObfuScramble")]
    [Obfuscation(ApplyToMembers = true)]
    [MagHubMessageType(MagHubMessageRootType.HubMessage, 5)]
    [MessagePackObject]
    public class CreateNewSessionRequestMessage : IHubMessage
    {

        [MessagePackMember(0)]
        [Key(0)]
        public string RequestUniqueID { get; set; }

        [MessagePackMember(1)]
        [Key(1)]
        public string SentinelUniqueID { get; set; }

        [MessagePackMember(2)]
        [Key(2)]
        public long SentinelID { get; set; }

        [MessagePackMember(3)]
        [Key(3)]
        public string SessionUniqueID { get; set; }

        [MessagePackMember(4)]
        [Key(4)]
        public long SessionID { get; set; }

        [MessagePackMember(5)]
        [Key(5)]
        public string MagnetoUniqueID { get; set; }

        [MessagePackMember(6)]
        [Key(6)]
        public string TargetDescription { get; set; }

        /// <summary>
        /// Unsigned, so a negative interval cannot be expressed; no units or range are checked
        /// here.
        /// </summary>
        [MessagePackMember(7)]
        [Key(7)]
        public uint TraceInterval { get; set; }

        [MessagePackMember(8)]
        [Key(8)]
        public string ConfigID { get; set; }

        [MessagePackMember(9)]
        [Key(9)]
        public string ConfigJson { get; set; }

        [MessagePackMember(10)]
        [Key(10)]
        public string GenericPacketType { get; set; }
    }
}
