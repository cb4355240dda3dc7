namespace MagHubShared.Messaging.Messages.SentinelMessages
{
    /// <summary>
    /// A message that may wait behind others
    /// </summary>
    public interface ILowPriorityMessage
    {
    }
}
