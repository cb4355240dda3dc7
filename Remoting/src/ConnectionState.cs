namespace Remoting
{
    /// <summary>
    /// The State of the connection
    /// </summary>
    public enum ConnectionState
    {
        /// <summary>
        /// The state is connected
        /// </summary>
        Connected = 0,

        /// <summary>
        /// The state was gracefully lost, known causes are an exception, or the remoting object has some shutdown code
        /// </summary>
        GracefullyDisconnected = 1,

        /// <summary>
        /// the state was lost to network connection termination, process termination, or some other unintentional reason
        /// </summary>
        ForcefullyDisconnected = 2
    }
}
