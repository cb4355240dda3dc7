/*
 * Holds a cluster's ID, license, name, usage figures and cloud account guid as settable
 * properties.
 */
namespace MagHubShared.Data_Transfer_Objects
{
    public class ClusterInfo
    {
        public string ID { get; set; }
        public string License { get; set; }
        public string Name { get; set; }
        public Usage.ClientUsage Usage { get; set; }
        public string CloudConnectAccountGuid { get; set; }
    }
}
