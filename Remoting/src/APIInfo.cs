using System;

namespace Remoting
{
    /// <summary>
    /// The AppVersion/APIVersion is sent us a handshake and does version/api negotiation
    /// </summary>
    public class APIInfo
    {
        public string AppVersion;
        public string Description;
        public int APIVersion;
        public int LowestAPIVersion;

        public APIInfo(string appVersion, int apiVersion, int lowestAPIVersion)
        {
            AppVersion = appVersion;
            APIVersion = apiVersion;
            LowestAPIVersion = lowestAPIVersion;
            Description = String.Empty;
        }
    }
}
