/*
 * Asks for a batch of one kind of session data: DataType picks the kind, StartObjectID gives the
 * first object and BatchSize gives the count. SendDataCommandResultsMessage carries a
 * BatchUpdateMessage, whose SessionDataType overload of SetDataProp takes the same enum.
 */
using System.Reflection;
using MagHubShared.SessionSyncState;
using MessagePack;
using MsgPack.Serialization;

namespace MagHubShared.Messaging.Messages.SentinelMessages
{
    [Obfuscation(ApplyToMembers = true)]
    [MagHubMessageType(MagHubMessageRootType.SentinelMessage, 25)]
    [MessagePackObject]
    public class SendDataCommandRequestMessage
    {
        [MessagePackMember(0)]
        [Key(0)]
        public string RequestId { get; set; }

        [MessagePackMember(1)]
        [Key(1)]
        public long SessionID { get; set; }

        [MessagePackMember(2)]
        [Key(2)]
        public SessionDataType DataType { get; set; }

        [MessagePackMember(3)]
        [Key(3)]
        public long StartObjectID { get; set; }

        [MessagePackMember(4)]
        [Key(4)]
        public int BatchSize { get; set; }
    }
}
