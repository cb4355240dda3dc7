namespace Remoting
{
    /// <summary>
    /// Processes serializable objects before and after serialization occurs
    /// </summary>
    public interface ISerializeProcessor
    {
        /// <summary>
        /// used to indicate the direction and state of a serialization change
        /// </summary>
        /// <param name="version"></param>
        /// <param name="phase"></param>
        void SerializePhaseChange(int version, SerializePhase phase);
    }
}
