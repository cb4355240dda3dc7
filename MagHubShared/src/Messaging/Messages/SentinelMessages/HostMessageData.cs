/*
 * One host record in the session data stream, with IDs, an address, a name and an alias. Each
 * property is tagged with the same integer key for both the MessagePack and MsgPack libraries, so
 * either library can read or write it.
 */
using MessagePack;
using MsgPack.Serialization;
using System.Reflection;

namespace MagHubShared.Messaging.Messages.SentinelMessages
{
    [Obfuscation(ApplyToMembers = true)]
    [MessagePackObject]
    public class HostMessageData : ISentinelMessageIncrementingData, ILowPriorityMessage
    {
        /// <summary>
        /// Keys are positions in the packed form, so changing or reusing one breaks reading of data
        /// packed before.
        /// </summary>
        [MessagePackMember(0), Key(0)]
        public long ObjectID
        {
            get;
            set;
        }

        [MessagePackMember(1), Key(1)]
        public int HostID
        {
            get;
            set;
        }

        [MessagePackMember(2), Key(2)]
        public string IPAddress
        {
            get;
            set;
        }

        [MessagePackMember(3), Key(3)]
        public string Hostname
        {
            get;
            set;
        }
        
        [MessagePackMember(4), Key(4)]
        public string Alias
        {
            get;
            set;
        }
    }
}
