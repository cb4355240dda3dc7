/*
 * Plain data holder pairing a wireless interface's identifier with its signal and noise readings
 * and an optional SSID; it can be built empty or fully in one call.
 */
namespace MagHubClient
{
    public class WirelessNetworkInterfaceSignalInformation
    {
        public WirelessNetworkInterfaceSignalInformation()
        {
        }

        public WirelessNetworkInterfaceSignalInformation(string networkInterfaceName, int signal, int noise, string ssid = null)
        {
            Identifier = networkInterfaceName;
            Signal = signal;
            Noise = noise;
            Ssid = ssid;
        }

        public string Identifier;
        public int Signal;
        public int Noise;
        public string Ssid;
    }
}
