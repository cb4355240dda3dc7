using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using MagHubShared.Data_Transfer_Objects;
using MessagePack;
using MsgPack.Serialization;




namespace MagHubShared.Messaging.Messages.MagnetoMessages
{
    /// <summary>
    /// A MagHub message from Sherpa to Magneto to indicate that the MagHub hopping should switch to final hop only mode
    /// as opposed to default of send to all hops.
    /// </summary>

    [SuppressMessage("Minor Code Smell", "S1104:Fields should not have public accessibility", Justification = "Required for MessagePack (De-)Serialization/ObfuScramble")]
    [Obfuscation(ApplyToMembers = true)]
    [MagHubMessageType(MagHubMessageRootType.SentinelMessage, 13)]
    [MessagePackObject]

    public class FinalHopOnlyMessage : IMagnetoMessageForSentinel
    {
        [MessagePackMember(0)]
        [Key(0)]
        public long SentinelID { get; set; }


        [MessagePackMember(1)]
        [Key(1)]
        public string MagnetoUniqueID { get; set; }

        [MessagePackMember(2)]
        [Key(2)]
        public long HubSessionID { get; set; }


        [MessagePackMember(3)]
        [Key(3)]
        public bool FinalHopOnly { get; set; }



    }
}
