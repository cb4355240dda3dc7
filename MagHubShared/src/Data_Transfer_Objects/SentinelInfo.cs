namespace MagHubShared.Data_Transfer_Objects
{
    /// <summary>
    /// What an agent reports of itself to the hub
    /// </summary>
    public class SentinelInfo : IClientInfo
    {
        /// <summary>
        /// The agent's current platform (as an integer, see Client Platform)
        /// </summary>
        public int Platform { get; set; }

        public bool ServiceRunning { get; set; }

        public string Version { get; set; }

        public string MachineID { get; set; }

        public string MachineName { get; set; }

        /// <summary>
        /// Further details of the agent's system, serialized
        /// </summary>
        public string ClientDetails { get; set; }
    }
}
