/*
 * Builds a snapshot of the machine's network interfaces by merging .NET NetworkInterface data with
 * optional platform hooks held in the static PlatformSpecificLogic property. GetNetworkInterfaces
 * first fetches the name map, type map, wireless signal list and ordered interface names, so a
 * missing or throwing hook leaves an empty collection. It then walks every interface and keeps
 * only Ethernet, loopback, Wi-Fi, tunnel and unknown types that have at least one gateway address.
 * Gateway and adapter addresses are turned into text by formatIpAddresses, which lists at most ten
 * addresses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using MagHubShared.Messaging.Messages.SentinelMessages;

namespace MagHubClient {
    public class SentinelNetworkInterfaceHelper {

        /// <summary>
        /// Text that formatIpAddresses returns when there are no addresses; GetNetworkInterfaces
        /// compares gateway text against it to drop interfaces with no gateway.
        /// </summary>
        public const string NO_ADDRESSES_AVAILABLE = "Not available";

		/// <summary>
		/// Shared by all callers; when it is null, every lookup below falls back to an empty
		/// collection, and GetIdForInterfaceUsedForTarget returns null.
		/// </summary>
		public static NetworkInterfacePlatformSpecificLogic PlatformSpecificLogic { get; set; } = default;

		public static string GetIdForInterfaceUsedForTarget(string target) {
			return PlatformSpecificLogic?.GetIdForInterfaceUsedForTarget(target);
		}

		/// <summary>
		/// Each hook call has its own try block, so one failing lookup is reported through the
		/// optional logger and the remaining lookups still run.
		/// </summary>
		public static SentinelNetworkInterfaceData[] GetNetworkInterfaces(Action<Exception, string> logger = null) {

			Dictionary<string, string> interfaceToRegisteredNameMap = new Dictionary<string, string>();

			try {
				interfaceToRegisteredNameMap = PlatformSpecificLogic?.GetRegisteredNameForInterface() ?? new Dictionary<string, string>();
			}
			catch (Exception ex) {
				logger?.Invoke(ex, "Error getting network interface name map");
			}

			Dictionary<string, string> interfaceToTypeMap = new Dictionary<string, string>();
			try {
				interfaceToTypeMap = PlatformSpecificLogic?.GetInterfaceTypeForInterfaceMap() ?? new Dictionary<string, string>();
			}
			catch (Exception ex) {
				logger?.Invoke(ex, "Error getting network interface type map");
			}


			List<WirelessNetworkInterfaceSignalInformation> wirelessNetworkInterfacesSignalQuality = new List<WirelessNetworkInterfaceSignalInformation>();
			try {
				wirelessNetworkInterfacesSignalQuality = PlatformSpecificLogic?.GetWirelessNetworkInterfaceSignalQuality() ?? new List<WirelessNetworkInterfaceSignalInformation>();
			}
			catch (Exception ex) {
				logger?.Invoke(ex, "Error getting wireless network interface signal quality");
			}



			List<string> interfaceNames = new List<string>();
			try {
				interfaceNames = PlatformSpecificLogic?.InterfaceNamesInOrder() ?? new List<string>();
			}
			catch (Exception ex) {
				logger?.Invoke(ex, "Error getting interface names in order");
			}


			List<SentinelNetworkInterfaceData> networkInterfaces = new List<SentinelNetworkInterfaceData>();

			NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();

			foreach (var networkInterface in interfaces) {
				string interfaceName = networkInterface.Name;
				// Registered-name map is keyed by the raw interface name; a missing or empty entry
				// keeps the raw name as the display name.
				if (interfaceToRegisteredNameMap.TryGetValue(interfaceName, out var name) && !string.IsNullOrEmpty(name)) {
					interfaceName = name;
				}

				if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
					networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
					networkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ||
					networkInterface.NetworkInterfaceType == NetworkInterfaceType.Tunnel ||
					networkInterface.NetworkInterfaceType == NetworkInterfaceType.Unknown) {

					SentinelNetworkInterfaceData networkInterfaceData = new SentinelNetworkInterfaceData() {
						Name = interfaceName,
						RawName = networkInterface.Name,
						Type = networkInterface.NetworkInterfaceType.ToString(),
						GatewayIP = GetGatewayIPForInterface(networkInterface),
						AdapterIP = GetAdapterIPForInterface(networkInterface),
						Status = networkInterface.OperationalStatus.ToString(),
						Description = networkInterface.Description,
						Id = networkInterface.Id
					};


					// An interface with no gateway gets NO_ADDRESSES_AVAILABLE from
					// formatIpAddresses and is skipped here, so only interfaces with a gateway are
					// returned.
					if (networkInterfaceData.GatewayIP != NO_ADDRESSES_AVAILABLE) {

						networkInterfaceData.Type = networkInterface.NetworkInterfaceType.ToString();
						// Type-map entry, looked up by raw name, replaces the enum text when
						// present.
						if (interfaceToTypeMap.TryGetValue(networkInterface.Name, out var type)) {
							networkInterfaceData.Type = type;
						}

						if(interfaceToTypeMap.TryGetValue(networkInterface.Name, out type)) {
							networkInterfaceData.Type = type;
						}

						// Signal entry is matched by raw name first, then display name, then Id;
						// the first match wins.
						WirelessNetworkInterfaceSignalInformation wirelessSignalInfo =
							wirelessNetworkInterfacesSignalQuality.FirstOrDefault(r => r.Identifier == networkInterface.Name) ??
							wirelessNetworkInterfacesSignalQuality.FirstOrDefault(r => r.Identifier == interfaceName) ??
							wirelessNetworkInterfacesSignalQuality.FirstOrDefault(r => r.Identifier == networkInterface.Id);

						if (wirelessSignalInfo != null) {
							networkInterfaceData.SignalPercentage = wirelessSignalInfo.Signal;
							networkInterfaceData.NoisePercentage = wirelessSignalInfo.Noise;
							networkInterfaceData.Ssid = wirelessSignalInfo.Ssid;
						}
						else {
							// -1 marks an interface with no wireless signal data.
							networkInterfaceData.SignalPercentage = -1;
							networkInterfaceData.NoisePercentage = -1;
						}

						// Reading the IPv4 or IPv6 index can throw on some platforms; the priority
						// then keeps its default value.
						try {
							networkInterfaceData.Ipv4Priority = networkInterface.GetIPProperties().GetIPv4Properties().Index;
						}
						catch (NetworkInformationException) { }
						catch (NotImplementedException) { }

						try {
							networkInterfaceData.Ipv6Priority = networkInterface.GetIPProperties().GetIPv6Properties().Index;
						}
						catch (NetworkInformationException) { }
						catch (NotImplementedException) { }

						// Position in the ordered list replaces both index-based priorities.
						// FindIndex returns -1 when nothing matches, so unlisted interfaces get
						// -1. For example, with the list ["eth0","wlan"], display name "wlan0"
						// matches "wlan" by prefix and gets 1.
						if (interfaceNames.Any()) {

							int pos = interfaceNames.FindIndex(orderedInterface =>
								networkInterface.Name == orderedInterface ||
								networkInterface.Id == orderedInterface ||
								interfaceName.StartsWith(orderedInterface));

							networkInterfaceData.Ipv4Priority = pos;
							networkInterfaceData.Ipv6Priority = pos;
						}

						networkInterfaces.Add(networkInterfaceData);
					}
				}
			}

			return networkInterfaces.ToArray();
		}

		/// <summary>
		/// IPv4 addresses come first, and at most ten addresses are listed in total. Example: 8
		/// IPv4 and 5 IPv6 give all 8 IPv4 plus 2 IPv6, then ",...3 more...". With 12 IPv4,
		/// Take(-2) yields no IPv6 addresses, and the text ends ",...2 more...".
		/// </summary>
		private static string formatIpAddresses(List<IPAddress> ipv4Addresses, List<IPAddress> ipv6Addresses) {
			List<IPAddress> allIPs = ipv4Addresses.Take(10).Concat(ipv6Addresses.Take(10 - ipv4Addresses.Count)).ToList();
			int totalCount = ipv4Addresses.Count + ipv6Addresses.Count;
			string result = string.Join(",", allIPs.Select(a => a.ToString()));

			if (totalCount > 10) {
				result += string.Format(",...{0} more...", totalCount - 10);
			}

			// Empty only when both lists are empty.
			if (string.IsNullOrEmpty(result)) {
				result = NO_ADDRESSES_AVAILABLE;
			}

			return result;
		}

		/// <summary>
		/// Gateways are split by address family so IPv4 is listed before IPv6; other families are
		/// left out.
		/// </summary>
		private static string GetGatewayIPForInterface(NetworkInterface networkInterface) {
			List<IPAddress> ipv4Addresses = networkInterface.GetIPProperties().GatewayAddresses
				.Where(gw => gw.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
				.Select(gw => gw.Address)
				.ToList();
			List<IPAddress> ipv6Addresses = networkInterface.GetIPProperties().GatewayAddresses
				.Where(gw => gw.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
				.Select(gw => gw.Address)
				.ToList();

			return formatIpAddresses(ipv4Addresses, ipv6Addresses);
		}

		/// <summary>
		/// Same split as for gateways, applied to the interface's unicast addresses.
		/// </summary>
		private static string GetAdapterIPForInterface(NetworkInterface networkInterface) {
			List<IPAddress> ipv4Addresses = networkInterface.GetIPProperties().UnicastAddresses
				.Where(ua => ua.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
				.Select(ua => ua.Address)
				.ToList();
			List<IPAddress> ipv6Addresses = networkInterface.GetIPProperties().UnicastAddresses
				.Where(ua => ua.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
				.Select(ua => ua.Address)
				.ToList();

			return formatIpAddresses(ipv4Addresses, ipv6Addresses);
		}
	}
}
