/*
 * Maps each SessionDataType to the matching Last...ID counter on an ISessionSyncState for reading
 * and writing, and compares two sync states counter by counter. GetProp and SetProp use the same
 * five cases, so a new data type must be added to both switches and to the type mapping in
 * SessionDataTypeMapping.
 */
using System;

namespace MagHubShared.SessionSyncState
{
    public static class SessionSyncStateExtensions
    {
        public static long GetProp(this ISessionSyncState syncState, SessionDataType dataType)
        {
            switch (dataType)
            {
                case SessionDataType.Host:
                    return syncState.LastHostUpdateID;
                case SessionDataType.Route:
                    return syncState.LastRouteID;
                case SessionDataType.SampleSet:
                    return syncState.LastSampleSetID;
                case SessionDataType.ExceptionBundle:
                    return syncState.LastExceptionBundleID;
                case SessionDataType.CommentUpdate:
                    return syncState.LastCommentUpdateID;
                default:
                    // Reached for any enum value without a counter, including integers cast to
                    // SessionDataType.
                    throw new ArgumentException($"{nameof(SessionDataType)} {dataType} is not associated with a magneto sync state property");
            }
        }

        /// <summary>
        /// Overwrites the counter with the value as given; nothing stops it from moving backwards.
        /// </summary>
        public static void SetProp(this ISessionSyncState syncState, SessionDataType dataType, long value)
        {
            switch (dataType)
            {
                case SessionDataType.Host:
                    syncState.LastHostUpdateID = value;
                    break;
                case SessionDataType.Route:
                    syncState.LastRouteID = value;
                    break;
                case SessionDataType.SampleSet:
                    syncState.LastSampleSetID = value;
                    break;
                case SessionDataType.ExceptionBundle:
                    syncState.LastExceptionBundleID = value;
                    break;
                case SessionDataType.CommentUpdate:
                    syncState.LastCommentUpdateID = value;
                    break;
                default:
                    throw new ArgumentException($"{nameof(SessionDataType)} {dataType} is not associated with a magneto sync state property");
            }
        }

        /// <summary>
        /// Returns true if the IDs for the sync objects are the same
        /// </summary>
        public static bool IsSyncedWith(this ISessionSyncState syncState, ISessionSyncState otherSyncState)
        {
            // Compares the five counters only, ignoring TraceStatus and every other field. Two
            // states with different statuses can therefore still count as synced.
            return syncState.LastRouteID == otherSyncState.LastRouteID &&
                    syncState.LastSampleSetID == otherSyncState.LastSampleSetID &&
                    syncState.LastHostUpdateID == otherSyncState.LastHostUpdateID &&
                    syncState.LastCommentUpdateID == otherSyncState.LastCommentUpdateID &&
                    syncState.LastExceptionBundleID == otherSyncState.LastExceptionBundleID;
        }

        /// <summary>
        /// Returns true if only trace data are equal
        /// </summary>
        public static bool IsTraceDataSyncedWith(this ISessionSyncState syncState, ISessionSyncState otherSyncState)
        {
            // Leaves out the comment and exception bundle counters, so states that differ only
            // there still count as trace-synced.
            return syncState.LastRouteID == otherSyncState.LastRouteID && syncState.LastSampleSetID == otherSyncState.LastSampleSetID && syncState.LastHostUpdateID == otherSyncState.LastHostUpdateID;
        }

        /// <summary>
        /// Returns true if any object is less than the target
        /// </summary>
        public static bool IsBehind(this ISessionSyncState syncState, ISessionSyncState targetSessionSyncState)
        {
            // True as soon as one counter is lower, even if others are higher. Example: Route 5
            // and SampleSet 10 against Route 4 and SampleSet 12 is behind because 10 < 12, and the
            // reverse call is behind too because 4 < 5. A false result does not mean synced, only
            // that no counter is lower.
            return syncState.LastRouteID < targetSessionSyncState.LastRouteID ||
                    syncState.LastSampleSetID < targetSessionSyncState.LastSampleSetID ||
                    syncState.LastHostUpdateID < targetSessionSyncState.LastHostUpdateID ||
                    syncState.LastCommentUpdateID < targetSessionSyncState.LastCommentUpdateID ||
                    syncState.LastExceptionBundleID < targetSessionSyncState.LastExceptionBundleID;
        }
    }
}
