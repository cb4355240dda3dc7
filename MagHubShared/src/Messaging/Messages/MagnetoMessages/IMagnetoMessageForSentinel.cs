namespace MagHubShared.Messaging.Messages.MagnetoMessages
{
    /// <summary>
    /// A message from a controller for an agent
    /// </summary>
    public interface IMagnetoMessageForSentinel
    {
    }
}
