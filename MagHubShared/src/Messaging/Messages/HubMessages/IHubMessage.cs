namespace MagHubShared.Messaging.Messages.HubMessages
{
    /// <summary>
    /// A message sent by the hub
    /// </summary>
    public interface IHubMessage
    {
    }
}
