/*
 * Data holder for a success flag, an error message and a configuration URL, with no logic of its
 * own.
 */
using System.Reflection;

namespace MagHubShared.Messaging.Messages
{
    [Obfuscation(ApplyToMembers = true)]
    public class LicenseKeyEntitlementResponse
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public string MagnetoConfigUrl { get; set; }
    }
}
