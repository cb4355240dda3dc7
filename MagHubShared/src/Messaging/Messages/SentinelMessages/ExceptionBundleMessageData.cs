/*
 * Pairs an object ID with a JSON-encoded exception bundle. It has no type number and travels in
 * BatchUpdateMessage.ExceptionBundles, which SetDataProp fills like the other batch arrays.
 */
using System.Reflection;
using MessagePack;
using MsgPack.Serialization;

namespace MagHubShared.Messaging.Messages.SentinelMessages
{
    [Obfuscation(ApplyToMembers = true)]
    [MessagePackObject]
    public class ExceptionBundleMessageData : ISentinelMessageIncrementingData, ILowPriorityMessage
    {
        [MessagePackMember(0)]
        [Key(0)]
        public long ObjectID { get; set; }

        [MessagePackMember(1)]
        [Key(1)]
        public string ExceptionBundleJson { get; set; }
    }
}
