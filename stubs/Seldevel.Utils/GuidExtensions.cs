// Stand-in for the Seldevel.Utils library, which no package registry serves.
// It holds only what Remoting calls: Guid.ToBase62().
using System;
using System.Numerics;
using System.Text;

namespace Seldevel.Utils
{
    public static class GuidExtensions
    {
        const string Digits = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";

        /// <summary>
        /// Writes the Guid's 16 bytes as one unsigned number in base 62.
        /// </summary>
        public static string ToBase62(this Guid guid)
        {
            var value = new BigInteger(guid.ToByteArray(), isUnsigned: true);
            var text = new StringBuilder();
            do
            {
                text.Insert(0, Digits[(int)(value % 62)]);
                value /= 62;
            } while (value > 0);
            return text.ToString();
        }
    }
}
