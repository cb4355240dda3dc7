using System;
using System.Linq;
using System.Threading.Tasks;

namespace Examples
{
    /// <summary>
    /// One short example per part, chosen by the first argument
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            string[] rest = args.Skip(1).ToArray();
            switch (args.FirstOrDefault())
            {
                case "strings": return StringsExample.Run(rest);
                case "resources": return ResourcesExample.Run(rest);
                case "remoting": return await RemotingExample.Run(rest);
                case "config": return ConfigExample.Run(rest);
                case "sentinel": return await SentinelExample.Run(rest);
                default:
                    Console.Error.WriteLine("usage: strings <Name>... | resources [path] | remoting <a> <b> [port] | config \"<link>\" | sentinel \"<link>\"");
                    return 2;
            }
        }
    }
}
