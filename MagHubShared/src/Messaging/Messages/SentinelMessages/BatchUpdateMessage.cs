/*
 * Bundles one session's incremental data into five typed arrays: hosts, routes, sample sets,
 * comments and exception bundles. It is sent as a low-priority SentinelMessage. Each SetDataProp
 * call fills one of these arrays and leaves the others untouched, so a batch holding several kinds
 * is built with one call per kind.
 */
using System;
using System.Reflection;
using MagHubShared.SessionSyncState;
using MessagePack;
using MsgPack.Serialization;

namespace MagHubShared.Messaging.Messages.SentinelMessages
{
    [Obfuscation(ApplyToMembers = true)]
    [MagHubMessageType(MagHubMessageRootType.SentinelMessage, 7)]
    [MessagePackObject]
    public class BatchUpdateMessage : ILowPriorityMessage
    {
        [MessagePackMember(0)]
        [Key(0)]
        public long SessionID { get; set; }

        [MessagePackMember(1)]
        [Key(1)]
        public HostMessageData[] HostUpdates { get; set; }

        [MessagePackMember(2)]
        [Key(2)]
        public RouteMessageData[] NewRoutes { get; set; }

        [MessagePackMember(3)]
        [Key(3)]
        public SampleSetMessageData[] NewSampleSets { get; set; }

        [MessagePackMember(4)]
        [Key(4)]
        public CommentMessageData[] CommentUpdates { get; set; }

        [MessagePackMember(5)]
        [Key(5)]
        public ExceptionBundleMessageData[] ExceptionBundles { get; set; }

        /// <summary>
        /// Picks the property from the array's runtime type, relying on array covariance: a
        /// HostMessageData[] passed as ISentinelMessageIncrementingData[] matches the
        /// HostMessageData[] case. An array created with the interface as its element type matches
        /// no case and throws, even when every element is a host. A null array also reaches the
        /// default branch.
        /// </summary>
        public void SetDataProp(ISentinelMessageIncrementingData[] dataArray)
        {
            switch (dataArray)
            {
                case SampleSetMessageData[] sampleSetDataArray:
                    NewSampleSets = sampleSetDataArray;
                    break;
                case RouteMessageData[] routeDataArray:
                    NewRoutes = routeDataArray;
                    break;
                case HostMessageData[] hostDataArray:
                    HostUpdates = hostDataArray;
                    break;
                case CommentMessageData[] commentDataArray:
                    CommentUpdates = commentDataArray;
                    break;
                case ExceptionBundleMessageData[] exceptionArray:
                    ExceptionBundles = exceptionArray;
                    break;
                default:
                    throw new ArgumentException($"Cannot set batch data property for array type of {dataArray.GetType()}");
            }
        }

        /// <summary>
        /// Handles arrays typed only by the interface by building a new array of the element type
        /// mapped from type and copying the references into it. For example, three HostMessageData
        /// items with SessionDataType.Host become a new HostMessageData[3] that is stored in
        /// HostUpdates. Array.Copy throws InvalidCastException if any element is not of the mapped
        /// type.
        /// </summary>
        public void SetDataProp(ISentinelMessageIncrementingData[] dataArray, SessionDataType type)
        {
            ISentinelMessageIncrementingData[] typedArray = (ISentinelMessageIncrementingData[])Array.CreateInstance(SessionDataTypeMapping.GetTypeForSessionData(type), dataArray.Length);
            Array.Copy(dataArray, typedArray, dataArray.Length);
            
            switch (type)
            {
                case SessionDataType.Route:
                    // These as casts give null rather than throwing if the mapped element type
                    // differs from this property's element type.
                    NewRoutes = typedArray as RouteMessageData[];
                    break;
                case SessionDataType.SampleSet:
                    NewSampleSets = typedArray as SampleSetMessageData[];
                    break;
                case SessionDataType.Host:
                    HostUpdates = typedArray as HostMessageData[];
                    break;
                case SessionDataType.CommentUpdate:
                    CommentUpdates = typedArray as CommentMessageData[];
                    break;
                case SessionDataType.ExceptionBundle:
                    ExceptionBundles = typedArray as ExceptionBundleMessageData[];
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }
    }
}
