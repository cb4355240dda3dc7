using System;
using ScreenResources;

namespace Examples
{
    /// <summary>
    /// Lists the embedded screen resources, or prints one of them
    /// </summary>
    public static class ResourcesExample
    {
        public static int Run(string[] args)
        {
            if (args.Length == 0)
            {
                foreach (string name in Resources.ContainedResources)
                    Console.WriteLine(name);
                return 0;
            }
            string text = Resources.GetString(args[0], false);
            if (text == null)
            {
                Console.WriteLine($"{args[0]}: not found");
                return 1;
            }
            Console.Write(text);
            return 0;
        }
    }
}
