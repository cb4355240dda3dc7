using System;
using MagHubShared;

namespace Examples
{
    /// <summary>
    /// Parses a hub setup link and prints what it holds
    /// </summary>
    public static class ConfigExample
    {
        public static int Run(string[] args)
        {
            if (args.Length != 1 || !MagHubConfigUrl.TryParse(args[0], out MagHubConfigUrl config))
            {
                Console.Error.WriteLine($"invalid link: {(args.Length == 1 ? args[0] : "(none given)")}");
                return 1;
            }
            Console.WriteLine($"mode: {config.Mode}");
            Console.WriteLine($"id: {config.UniqueID}");
            Console.WriteLine($"key: {config.SecurityKey}");
            foreach (Uri server in config.MagHubServers)
                Console.WriteLine($"server: {server}");
            Console.WriteLine($"link: {config.ToUri()}");
            return 0;
        }
    }
}
