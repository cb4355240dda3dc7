namespace MagHubShared
{
    /// <summary>
    /// The hub's answer to an agent's connection
    /// </summary>
    public enum StreamConnectionResult
    {
        Accepted,
        InvalidCredentials,
        MagHubIsShuttingDown,
        GoingOnHold
    }
}
