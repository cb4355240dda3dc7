namespace MagHubShared.SessionSyncState
{
    /// <summary>
    /// The trace status of a session
    /// </summary>
    public enum TraceStatusEnum
    {
    }
}
