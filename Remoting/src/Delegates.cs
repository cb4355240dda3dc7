using System;
using System.Threading.Tasks;

namespace Remoting
{
    /// <summary>
    /// Callback when a client/server changes
    /// </summary>
    /// <param name="client"></param>
    public delegate void ClientChangedHandler(ClientInfo client);

    /// <summary>
    /// Callback when a client sends a message
    /// </summary>
    /// <param name="info"></param>
    /// <param name="message"></param>
    public delegate void ClientMessageReceivedHandler(ClientInfo info, Message message);

    /// <summary>
    /// Callback when a message is received
    /// </summary>
    /// <param name="message"></param>
    public delegate void MessageReceivedHandler(Message message);

    /// <summary>
    /// Method used to convert an Exception into JSON before transfer
    /// </summary>
    /// <param name="Ex"></param>
    /// <returns></returns>
    public delegate string FormatExceptionToJSON(Exception Ex);

    /// <summary>
    /// Method used to convert JSON back into an Exception after transfer
    /// </summary>
    /// <param name="json"></param>
    /// <returns></returns>
    public delegate Exception FormatJsonToException(string json);

    /// <summary>
    /// Methods used to rewrite call signatures when proxied
    /// </summary>
    /// <param name="client"></param>
    /// <param name="methodName"></param>
    /// <returns></returns>
    public delegate string RemapMethodNameCheck(Remotable client, string methodName);

    /// <summary>
    /// Transport event triggered on connect/disconnect
    /// </summary>
    /// <param name="transport"></param>
    /// <param name="state"></param>
    public delegate void ConnectionChangedHandler(IClientTransport transport, ConnectionState state);

    /// <summary>
    /// EventHandler for remote objects firing
    /// </summary>
    /// <param name="eventName"></param>
    /// <param name="args"></param>
    public delegate void EventCallbackHandler(string eventName, object[] args);

    /// <summary>
    /// EventHandler for remote objects firing
    /// </summary>
    /// <param name="eventName"></param>
    /// <param name="args"></param>
    public delegate Task EventCallbackHandlerAsync(string eventName, object[] args);
}
