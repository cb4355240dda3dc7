using System.Linq;

namespace MagHubShared.Data_Transfer_Objects
{
    /// <summary>
    /// An object containing all information pertinent to the GetMyClientsPage.
    /// Returned from GetMyClients Web API call.
    /// </summary>
    public class CloudConnectClient
    {
        public string ClientType { get; set; }
        public string ClientName { get; set; }
        public string ClientUniqueID { get; set; }
        public string ClusterID { get; set; }
        public string ClusterName { get; set; }
        public string LicenseKey { get; set; }
        public string MachineID { get; set; }
        public bool Online { get; set; }
        public int TotalSessions { get; set; }
        public int OpenSessions { get; set; }
        public bool HasTraced { get; set; }
    } // End of class CloudConnectClient
}
