/*
 * Process-wide settings. Timeout is a mutable static, so changing it affects every reader.
 */
using System;

namespace Remoting
{
    public static class Globals
    {
        public const int RemotingVersion = 1;
        public static TimeSpan Timeout = TimeSpan.FromSeconds(10);
    }
}
