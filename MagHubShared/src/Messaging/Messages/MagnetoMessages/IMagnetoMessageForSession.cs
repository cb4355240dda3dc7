namespace MagHubShared.Messaging.Messages.MagnetoMessages
{
    /// <summary>
    /// A message from a controller for one session
    /// </summary>
    public interface IMagnetoMessageForSession
    {
    }
}
