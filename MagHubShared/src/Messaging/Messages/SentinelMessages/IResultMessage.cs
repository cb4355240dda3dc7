namespace MagHubShared.Messaging.Messages.SentinelMessages
{
    /// <summary>
    /// An agent's answer to a request
    /// </summary>
    public interface IResultMessage
    {
    }
}
