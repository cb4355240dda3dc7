/*
 * String placeholders for special target names, with a check for whether a target is one of the
 * local-network placeholders.
 */
namespace MagHubShared
{
    public class SidekickSpecialNameLookupOptions
    {
        public const string GetSourceIP = "{{SourceIP}}";
        public const string GetGatewayIP = "{{GatewayIP}}";
        public const string GetLocalNetworkTarget = "{{LocalNetworkTarget}}";
        public const string SystemGoogleDNS = "{{SystemGoogleDNS}}";
        public const string CustomTarget = "{{CustomTarget}}";

        public static bool IsSidekickTarget(string originalTarget)
        {
            if (string.IsNullOrEmpty(originalTarget))
            {
                return false;
            }

            // An exact, case-sensitive match against three placeholders; SystemGoogleDNS and
            // CustomTarget return false.
            return originalTarget.Equals(GetGatewayIP) || originalTarget.Equals(GetSourceIP) || originalTarget.Equals(GetLocalNetworkTarget);
        }
    }
}
