/*
 * Reports the outcome of a session creation request. RequestUniqueID and MagnetoUniqueID share
 * their names with fields of CreateNewSessionMessage, and Successful gives the outcome. The other
 * fields hold the assigned identifiers, the target address and hostname, error text, and the
 * agent's limits.
 */
using System.Reflection;
using MessagePack;
using MsgPack.Serialization;

namespace MagHubShared.Messaging.Messages.SentinelMessages
{
    [Obfuscation(ApplyToMembers = true)]
    [MagHubMessageType(MagHubMessageRootType.SentinelMessage, 8)]
    [MessagePackObject]
    public class CreateNewSessionResultMessage
    {
        [MessagePackMember(0)]
        [Key(0)]
        public string RequestUniqueID { get; set; }

        [MessagePackMember(1)]
        [Key(1)]
        public bool Successful { get; set; }

        [MessagePackMember(2)]
        [Key(2)]
        public long SentinelID { get; set; }

        [MessagePackMember(3)]
        [Key(3)]
        public string SentinelUniqueID { get; set; }

        [MessagePackMember(4)]
        [Key(4)]
        public string SessionUniqueID { get; set; }

        /// <summary>
        /// SessionID is the numeric ID and SessionUniqueID at key 4 is the string one.
        /// CreateNewSessionMessage sends a SessionUniqueId spelled with a lowercase d.
        /// </summary>
        [MessagePackMember(5)]
        [Key(5)]
        public long SessionID { get; set; }

        [MessagePackMember(6)]
        [Key(6)]
        public string MagnetoUniqueID { get; set; }

        [MessagePackMember(7)]
        [Key(7)]
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Both target fields are plain strings, and this class does not parse or validate the
        /// address.
        /// </summary>
        [MessagePackMember(8)]
        [Key(8)]
        public string TargetIPAddress { get; set; }

        [MessagePackMember(9)]
        [Key(9)]
        public string TargetHostname { get; set; }
        
        /// <summary>
        /// The agent specified maximum number of sessions
        /// </summary>
        [MessagePackMember(10)]
        [Key(10)]
        public int SessionLimit { get; set; }

        /// <summary>
        /// The agent specified maximum number of sentinels
        /// </summary>
        [MessagePackMember(11)]
        [Key(11)]
        public int AgentLimit { get; set; }

        /// <summary>
        /// Why the creation of a session failed
        /// </summary>
        [MessagePackMember(12)]
        [Key(12)]
        public SessionRefusedReason RefusedReason { get; set; }
    }
}
