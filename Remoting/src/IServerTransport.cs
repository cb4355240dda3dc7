namespace Remoting
{
    using System;

    /// <summary>
    /// A Server transport
    /// </summary>
    public interface IServerTransport : IDisposable
    {
        #region - - - - - - Events - - - - - -

        /// <summary>
        /// Event triggered on send/received match
        /// </summary>
        event Action<Message> TraceMessage;

        /// <summary>
        /// Event triggered when a message is received
        /// </summary>
        event ClientMessageReceivedHandler MessageReceivedEvent;

        /// <summary>
        /// event triggered when the connection has an exception
        /// </summary>
        event EventHandler<Exception> ContextExceptionEvent;

        /// <summary>
        /// Event triggered when the server has information for tracing the sockets
        /// </summary>
        event SocketEventHandler SocketEventOccured;

        /// <summary>
        /// Event triggered when a client disconnects
        /// </summary>
        event ClientChangedHandler ClientDisconnectedEvent;

        /// <summary>
        /// Event triggered when a client connects
        /// </summary>
        event ClientChangedHandler ClientConnectedEvent;

        /// <summary>
        /// Event triggered when a client starts the connection proccess
        /// </summary>
        event ClientChangedHandler ClientConnectionStartedEvent;

        #endregion - - - - - - Events - - - - - -

        /// <summary>
        /// Send a message to a client
        /// </summary>
        /// <param name="clientID"></param>
        /// <param name="message"></param>
        void SendMessageAsync(int clientID, Message message);

        /// <summary>
        /// Register a Remotable that the clients are using
        /// </summary>
        /// <param name="service"></param>
        void RegisterRemotable(RemotableService service);

        /// <summary>
        /// Unregister the RemotableService
        /// </summary>
        /// <param name="service"></param>
        void UnregisterRemotable(RemotableService service);

        /// <summary>
        /// Register the instance as a server singleton
        /// </summary>
        /// <param name="serviceName">the singletonname we want to use</param>
        /// <param name="service">the instance we want to be the singleton</param>
        void RegisterAsServiceSingleton(string serviceName, RemotableService service);

        /// <summary>
        /// called to unregister and dispose resources
        /// </summary>
        void Shutdown();

        /// <summary>
        /// called to stop listening for clients only (shuts down the thread doing listening)
        /// </summary>
        void StopListeningForClients();
    }
}
