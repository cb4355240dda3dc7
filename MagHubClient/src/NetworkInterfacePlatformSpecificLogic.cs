/*
 * Declares the platform-supplied hooks that SentinelNetworkInterfaceHelper calls for name and type
 * maps, wireless signal data, the interface for a target, and interface order.
 */
using System.Collections.Generic;

namespace MagHubClient {
	public interface NetworkInterfacePlatformSpecificLogic {
		Dictionary<string, string> GetRegisteredNameForInterface();
		Dictionary<string, string> GetInterfaceTypeForInterfaceMap();
		string GetIdForInterfaceUsedForTarget(string target);
		List<WirelessNetworkInterfaceSignalInformation> GetWirelessNetworkInterfaceSignalQuality();
		List<string> InterfaceNamesInOrder();
	}
}
