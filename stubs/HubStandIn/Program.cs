// Stand-in for the hub: see Hub.cs.
using System;
using System.Threading.Tasks;
using MagHubShared;

namespace HubStandIn
{
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            if (args.Length != 1 || !MagHubConfigUrl.TryParse(args[0], out MagHubConfigUrl config))
            {
                Console.Error.WriteLine("usage: HubStandIn \"<sentinel config link>\"");
                return 1;
            }
            using (var hub = new Hub(config, Console.Out))
            {
                hub.Start();
                Console.WriteLine($"hub stand-in listening on {config.MagHubServers[0]} for agent {config.UniqueID}");
                Console.WriteLine("type \"<MessageTypeName> <json>\" to send a message to the agents");
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0)
                        continue;
                    try
                    {
                        await hub.SendLineAsync(line);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"could not send: {ex.Message}");
                    }
                }
            }
            return 0;
        }
    }
}
