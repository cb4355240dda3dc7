namespace MagHubShared.Usage
{
    /// <summary>
    /// A cluster's usage of its clients (ClusterInfo.Usage)
    /// </summary>
    public class ClientUsage
    {
    }
}
