namespace MagHubShared.SessionSyncState
{
    /// <summary>
    /// The kinds of session data that are synced by object ID
    /// </summary>
    public enum SessionDataType
    {
        Host,
        Route,
        SampleSet,
        CommentUpdate,
        ExceptionBundle
    }
}
