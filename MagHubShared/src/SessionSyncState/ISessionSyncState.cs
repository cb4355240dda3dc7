namespace MagHubShared.SessionSyncState
{
    /// <summary>
    /// The last object ID of each kind of session data that one side holds
    /// </summary>
    public interface ISessionSyncState
    {
        long LastHostUpdateID { get; set; }
        long LastRouteID { get; set; }
        long LastSampleSetID { get; set; }
        long LastCommentUpdateID { get; set; }
        long LastExceptionBundleID { get; set; }
    }
}
