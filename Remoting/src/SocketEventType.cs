namespace Remoting
{
    /// <summary>
    /// Type of socket event logged
    /// </summary>
    public enum SocketEventType
    {
        /// <summary>
        /// 
        /// </summary>
        Sent = 0,

        /// <summary>
        /// 
        /// </summary>
        Received = 1,

        /// <summary>
        /// 
        /// </summary>
        General = 2,

        /// <summary>
        /// 
        /// </summary>
        SendingMessage = 3
    }
}
