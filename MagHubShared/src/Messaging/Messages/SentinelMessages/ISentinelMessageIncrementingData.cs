namespace MagHubShared.Messaging.Messages.SentinelMessages
{
    /// <summary>
    /// Session data that an agent numbers by object ID
    /// </summary>
    public interface ISentinelMessageIncrementingData
    {
    }
}
