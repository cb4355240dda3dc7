namespace MagHubShared
{
    /// <summary>
    /// encapsulates the information necessary to activate magneto with cloud
    /// </summary>
    public class CloudConnectMagnetoActivationResult
    {
        /// <summary>
        /// CCID of Magneto's cloud account
        /// </summary>
        public string CloudConnectAccountGuid
        {
            // Plain settable properties with no checks. They stay null until assigned.
            get;
            set;
        }

        /// <summary>
        /// MagHub UID assigned to magneto
        /// </summary>
        public string MagnetoUniqueId
        {
            get;
            set;
        }
    }
}
