namespace MagHubShared.Messaging.Messages.HubMessages
{
    /// <summary>
    /// The kind of a client
    /// </summary>
    public enum ClientType
    {
    }
}
