namespace MagHubShared.Messaging.Messages.SentinelMessages
{
    /// <summary>
    /// Why an agent refused to create a session
    /// </summary>
    public enum SessionRefusedReason
    {
    }
}
