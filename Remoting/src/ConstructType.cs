namespace Remoting
{
    /// <summary>
    /// Set of flags used to indicate if the local instance is the client or server
    /// </summary>
    public enum ConstructType
    {
        /// <summary>
        /// 
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// 
        /// </summary>
        Client = 1 << 0,

        /// <summary>
        /// 
        /// </summary>
        Server = 1 << 1,

        /// <summary>
        /// 
        /// </summary>
        All = Client | Server
    }
}
