namespace MagHubShared.Messaging.Messages.HubMessages
{
    /// <summary>
    /// The platform a client runs on
    /// </summary>
    public enum ClientPlatform : byte
    {
    }
}
