using System;
using System.Threading.Tasks;

namespace Remoting
{
    /// <summary>
    /// A client transport interface
    /// </summary>
    public interface IClientTransport : IDisposable
    {
        /// <summary>
        /// Event triggered on send/receive messages
        /// </summary>
        event Action<Message> TraceMessage;

        /// <summary>
        /// Event triggered when a message is received
        /// </summary>
        event MessageReceivedHandler MessageReceivedEvent;

        /// <summary>
        /// Event triggered when the connection has an exception
        /// </summary>
        event EventHandler<Exception> ContextExceptionEvent;

        /// <summary>
        /// Event triggered when the client connection state has changed
        /// </summary>
        event ConnectionChangedHandler ConnectionChangedEvent;

        /// <summary>
        /// Send a message async
        /// </summary>
        /// <param name="message"></param>
        void SendMessageAsync(Message message);

        /// <summary>
        /// should report if the transport is connected/connecting
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        /// should report endpoint address
        /// </summary>
        /// <returns></returns>
        string GetAddress();

        /// <summary>
        /// should cancel the connection
        /// </summary>
        void Disconnect();

        /// <summary>
        /// Stores a local reference to the Remotable, incase we disconnect and use to lookup
        /// </summary>
        /// <param name="service"></param>
        void RegisterRemotable(Remotable service);

        /// <summary>
        /// Removes the local reference to the Remotable
        /// </summary>
        /// <param name="service"></param>
        void UnregisterRemotable(Remotable service);

        /// <summary>
        /// Queues an action to be executed as soon as we are connected, if we are connected then executes immediatly
        /// </summary>
        /// <param name="action"></param>
        void DispatchAction(Func<Task> action);

        /// <summary>
        /// Asks the server the name of the singleton actualy assigned to the name when registered i.e. Singleton_1
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        string GetSingletonServiceIDByName(string name);
    }
}
