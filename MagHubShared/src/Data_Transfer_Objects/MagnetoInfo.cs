using System;

namespace MagHubShared.Data_Transfer_Objects
{
    public class MagnetoInfo : IClientInfo
    {
        /// <summary>
        /// Sentinel ID
        /// </summary>
        public long ID { get; set; }

        /// <summary>
        /// A GUID for the Client - This is unique and will never repeat, ever
        /// </summary>
        public string UniqueID { get; set; }

        /// <summary>
        /// Windows only: the Windows Machine ID (the ProcessorID), which can be used to gather additional intelligence.
        /// </summary>
        public string MachineID { get; set; }

        /// <summary>
        /// The 'Name' of the Client
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Flag to determine if the Client is presently online 
        /// </summary>
        public bool IsOnline { get; set; }

        /// <summary>
        /// Number of Open Sessions for this Client
        /// </summary>
        public int OpenSessions { get; set; }

        /// <summary>
        /// Number of Total Sessions for this Client
        /// </summary>
        public int TotalSessions { get; set; }

        /// <summary>
        /// An additional detail to validate a Connection
        /// </summary>
        public string SecurityKey { get; set; }

        /// <summary>
        /// Handshake has been successfully completed and verified
        /// </summary>
        public bool Configured { get; set; }

        /// <summary>
        /// The Moment that the Client last contacted MagHub
        /// </summary>
        public DateTime LastMessageDateTime { get; set; }

        /// <summary>
        /// The Guid identifying the associated Cloud Account
        /// </summary>
        public string CloudConnectAccountGuid { get; set; }

        /// <summary>
        /// The Client's current platform (as an integer, see Client Platform)
        /// </summary>
        public int Platform { get; set; }

        public string Version { get; set; }

        public string TargetVersion { get; set; }

        public bool ServiceRunning { get; set; }

        public string MachineName { get; set; }

    }
}
