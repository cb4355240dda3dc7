namespace MagHubShared.Messaging.Messages.HubMessages
{
    /// <summary>
    /// Why a session was deleted
    /// </summary>
    public enum SessionDeleteReason
    {
    }
}
