namespace MagHubShared
{
    /// <summary>
    /// What kind of agent a MagHubConfigUrl sets up
    /// </summary>
    public enum MagHubConfigMode
    {
        Magneto,
        Sentinel,
        AutoSentinel
    }
}
