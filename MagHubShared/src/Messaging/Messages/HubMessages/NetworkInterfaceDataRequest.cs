/*
 * Hub message type 25 carrying only a RequestId. Unlike most of these messages it has only a
 * MessagePack-CSharp Key attribute, with no MessagePackMember index.
 */
using MessagePack;
using MsgPack.Serialization;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace MagHubShared.Messaging.Messages.HubMessages
{
    [SuppressMessage("Minor Code Smell", "S1104:Fields should not have public accessibility", Justification = "Required for MessagePack (De-)Serialization/ObfuScramble")]
    [Obfuscation(ApplyToMembers = true)]
    [MagHubMessageType(MagHubMessageRootType.HubMessage, 25)]
    [MessagePackObject]
    public class NetworkInterfaceDataRequest
    {
        [Key(0)]
        public string RequestId { get; set; }
    }
}
