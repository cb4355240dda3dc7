namespace MagHubShared
{
    /// <summary>
    /// The class of a hub message; it travels beside the byte SubType of MagHubMessageTypesHeader
    /// </summary>
    public enum MagHubMessageRootType : byte
    {
        HubMessage,
        MagnetoMessage,
        SentinelMessage
    }
}
