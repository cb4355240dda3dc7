// Stand-in for the Wiry.Base32 library, which no package registry serves.
// It holds only what MagHubShared calls, Base32Encoding.ZBase32.ToBytes, and hands the decoding to SimpleBase.
namespace Wiry.Base32
{
    public class Base32Encoding
    {
        public static readonly Base32Encoding ZBase32 = new Base32Encoding();

        /// <summary>
        /// Decodes z-base-32 text; a character outside the alphabet throws
        /// </summary>
        public byte[] ToBytes(string encoded)
        {
            return SimpleBase.Base32.ZBase32.Decode(encoded);
        }
    }
}
