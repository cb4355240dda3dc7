namespace MagHubShared.Data_Transfer_Objects
{
    /// <summary>
    /// What a client reports of itself to the hub
    /// </summary>
    public interface IClientInfo
    {
        /// <summary>
        /// The client's platform, as an integer (see ClientPlatform)
        /// </summary>
        int Platform { get; }
        bool ServiceRunning { get; }
        string Version { get; }
        string MachineID { get; }
        string MachineName { get; }
    }
}
