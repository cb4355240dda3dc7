using System;
using System.Threading.Tasks;
using MagHubClient;
using MagHubShared;
using MagHubShared.Data_Transfer_Objects;
using MagHubShared.Messaging.Messages.HubMessages;
using Newtonsoft.Json;

namespace Examples
{
    /// <summary>
    /// Runs an agent against the hub of a setup link until a line is read or the input ends
    /// </summary>
    public static class SentinelExample
    {
        public static async Task<int> Run(string[] args)
        {
            if (args.Length != 1 || !MagHubConfigUrl.TryParse(args[0], out MagHubConfigUrl config))
            {
                Console.Error.WriteLine($"invalid link: {(args.Length == 1 ? args[0] : "(none given)")}");
                return 1;
            }
            var info = new SentinelInfo
            {
                Platform = (int)Environment.OSVersion.Platform,
                ServiceRunning = false,
                Version = "1.0.0.0",
                MachineID = Environment.MachineName,
                MachineName = Environment.MachineName,
                ClientDetails = Environment.OSVersion.VersionString
            };
            var client = new SentinelClient(config, Environment.MachineName, info.Version, info.Platform, () => info, heartbeatInterval: TimeSpan.FromSeconds(5));

            client.ConnectionStateChanged += state => Console.WriteLine($"state: {state}");
            client.ConnectionRejected += reason => Console.WriteLine($"rejected: {reason} ({client.LastConnectionErrorMessage})");
            client.ContextException += (ex, silent) => Console.WriteLine($"context exception: {ex.Message}");
            client.ConnectionEstablishedAsync += () =>
            {
                Console.WriteLine($"connected to {client.HubEndPoint} as SentinelID {client.SentinelID}");
                client.SendClientDetails();
                client.SendSentinelNetworkInterfaceData();
                return Task.CompletedTask;
            };
            client.MessageReceivedAsync += message =>
            {
                Console.WriteLine($"received {message.GetType().Name} {JsonConvert.SerializeObject(message)}");
                if (message is ClientDetailsRequestMessage)
                    client.SendClientDetails();
                else if (message is NetworkInterfaceDataRequest request)
                    client.SendSentinelNetworkInterfaceData(request.RequestId);
                return Task.FromResult(true);
            };

            client.StartConnectionMaintainer();
            await Task.Run(() => Console.ReadLine());
            client.Close();
            return 0;
        }
    }
}
