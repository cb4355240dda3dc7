/*
 * Links each session data record class to its SessionDataType value and back, and splits sequences
 * of such records into fixed-size chunks. The two mappings are separate if and switch chains, so a
 * new record type needs an entry in both.
 */
using MagHubShared.SessionSyncState;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MagHubShared.Messaging.Messages.SentinelMessages
{
    public static class ISentinelMessageIncrementingDataHelpers
    {
        public static IEnumerable<IEnumerable<T>> ChunkSentinelTraceUpdateByObjectId<T>(this IEnumerable<T> source, int chunkSize) where T : ISentinelMessageIncrementingData
        {
            // Every Any, Take and Skip walks the source again through the whole Skip chain built
            // so far. The source must therefore give the same items each time it is enumerated.
            while (source.Any())
            {
                yield return source.Take(chunkSize);
                // Example: five items with chunkSize 2 give [1,2], [3,4], [5]; order follows the
                // source, not ObjectID.
                source = source.Skip(chunkSize);
            }
        }
    }

    public static class SessionDataTypeMapping
    {
        public static SessionDataType GetSessionDataType<T>() where T : ISentinelMessageIncrementingData => GetSessionDataType(typeof(T));

        public static SessionDataType GetSessionDataType(ISentinelMessageIncrementingData data) => GetSessionDataType(data.GetType());

        public static SessionDataType GetSessionDataType(Type dataType)
        {
            // Matches the exact type only, so a subclass of a listed type throws.
            if (dataType == typeof(SampleSetMessageData)) return SessionDataType.SampleSet;
            if (dataType == typeof(RouteMessageData)) return SessionDataType.Route;
            if (dataType == typeof(HostMessageData)) return SessionDataType.Host;
            if (dataType == typeof(CommentMessageData)) return SessionDataType.CommentUpdate;
            if (dataType == typeof(ExceptionBundleMessageData)) return SessionDataType.ExceptionBundle;
            throw new ArgumentException($"Type {dataType.FullName} is not associated with a {nameof(SessionDataType)}");
        }

        public static Type GetTypeForSessionData(SessionDataType dataType)
        {
            switch (dataType)
            {
                case SessionDataType.Host:
                    return typeof(HostMessageData);
                case SessionDataType.Route:
                    return typeof(RouteMessageData);
                case SessionDataType.SampleSet:
                    return typeof(SampleSetMessageData);
                case SessionDataType.CommentUpdate:
                    return typeof(CommentMessageData);
                case SessionDataType.ExceptionBundle:
                    return typeof(ExceptionBundleMessageData);
                default:
                    throw new ArgumentException($"{nameof(SessionDataType)} {dataType} is not associated with a class type");
            }
        }
    }
}
