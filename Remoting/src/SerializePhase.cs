namespace Remoting
{
    /// <summary>
    /// The phase of serialization
    /// </summary>
    public enum SerializePhase
    {
        /// <summary>
        /// Just before serializing
        /// </summary>
        PreSerialize = 0,

        /// <summary>
        /// Just after serializing
        /// </summary>
        PostSerialize = 1,

        /// <summary>
        /// Just before deserializing
        /// </summary>
        PreDeserialize = 2,

        /// <summary>
        /// Just after deserializing
        /// </summary>
        PostDeserialize = 3,
    }
}
