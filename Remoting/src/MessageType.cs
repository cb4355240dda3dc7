namespace Remoting
{
    /// <summary>
    /// Message type
    /// </summary>
    public enum MessageType
    {
        /// <summary>
        /// A method call
        /// </summary>
        InvokeFunction = 0,

        /// <summary>
        /// 
        /// </summary>
        EventSubscribe,

        /// <summary>
        /// 
        /// </summary>
        EventUnscubscribe,

        /// <summary>
        /// 
        /// </summary>
        InvokeEvent,

        /// <summary>
        /// a reply to Invoke
        /// </summary>
        Response,

        /// <summary>
        /// a message to cancel a pending Invoke
        /// </summary>
        CancelInvoke,

        /// <summary>
        /// some notification from the server
        /// </summary>
        ServerNotification
    }

    /// <summary>
    /// enum describing the expected bytes to follow in the stream
    /// </summary>
    public enum TransportDirective : byte
    {
        /// <summary>
        /// 
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// if we have a handshake, then the transport protocol knows to read a handshake
        /// </summary>
        Handshake = 1,

        /// <summary>
        /// the type we send to notify of a message coming
        /// </summary>
        Message = 2
    }
}
