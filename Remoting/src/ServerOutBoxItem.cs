/*
 * Outbox entry that pairs a serialized frame and directive with its target client.
 */
namespace Remoting
{
    internal class ServerOutBoxItem : OutboxItem
    {
        public BasicClientInfo Client;
        public ServerOutBoxItem(BasicClientInfo client, byte[] bytes, TransportDirective directive) : base(bytes, directive)
        {
            Client = client;
        }
    }
}
