namespace Remoting
{
    /// <summary>
    /// Delegate handler for TCPConnection events
    /// </summary>
    /// <remarks>
    /// Event handler for SocketEventOccured
    /// </remarks>
    public delegate void SocketEventHandler(SocketEventType type, string eventMessage, int bytes, int outboxItems);
}
