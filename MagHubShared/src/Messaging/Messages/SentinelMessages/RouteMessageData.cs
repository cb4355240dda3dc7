/*
 * One route record: a long object ID and an ordered array of int host IDs, at keys 0 and 1 for
 * both MessagePack libraries.
 */
using MessagePack;
using MsgPack.Serialization;
using System.Reflection;

namespace MagHubShared.Messaging.Messages.SentinelMessages
{
    [Obfuscation(ApplyToMembers = true)]
    [MessagePackObject]
    public class RouteMessageData : ISentinelMessageIncrementingData, ILowPriorityMessage
    {
        [MessagePackMember(0), Key(0)]
        public long ObjectID
        {
            get;
            set;
        }

        [MessagePackMember(1), Key(1)]
        public int[] HostIDs
        {
            get;
            set;
        }
    }
}
