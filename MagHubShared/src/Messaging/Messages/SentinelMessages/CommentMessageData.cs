/*
 * One comment entry for a session object, carried in BatchUpdateMessage.CommentUpdates. It has no
 * message type attribute of its own, so it does not travel as a message by itself. DateTime is a
 * plain long, and this class fixes no unit for it.
 */
using System.Reflection;
using MessagePack;
using MsgPack.Serialization;

namespace MagHubShared.Messaging.Messages.SentinelMessages
{
    [Obfuscation(ApplyToMembers = true)]
    [MessagePackObject]
    public class CommentMessageData : ISentinelMessageIncrementingData, ILowPriorityMessage
    {
        [MessagePackMember(0)]
        [Key(0)]
        public long ObjectID { get; set; }

        [MessagePackMember(1)]
        [Key(1)]
        public long CommentID { get; set; }

        [MessagePackMember(2)]
        [Key(2)]
        public long DateTime { get; set; }

        [MessagePackMember(3)]
        [Key(3)]
        public string CommentValue { get; set; }

        [MessagePackMember(4)]
        [Key(4)]
        public bool Deleted { get; set; }
    }
}
