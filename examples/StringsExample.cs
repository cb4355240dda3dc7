using System;
using System.Reflection;
using LocalizationResources;

namespace Examples
{
    /// <summary>
    /// Prints each named UI string through Strings
    /// </summary>
    public static class StringsExample
    {
        public static int Run(string[] names)
        {
            int missing = 0;
            foreach (string name in names)
            {
                PropertyInfo property = typeof(Strings).GetProperty(name, BindingFlags.Public | BindingFlags.Static);
                if (property == null || property.PropertyType != typeof(string))
                {
                    Console.WriteLine($"{name}: no such string");
                    missing++;
                }
                else
                {
                    Console.WriteLine($"{name}: {property.GetValue(null)}");
                }
            }
            return missing == 0 ? 0 : 1;
        }
    }
}
