using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// Bounded waits and free loopback ports for the tests that run servers
    /// </summary>
    public static class Waits
    {
        static readonly TimeSpan Limit = TimeSpan.FromSeconds(15);

        public static async Task<T> Within<T>(Task<T> task) => await task.WaitAsync(Limit);

        public static async Task Within(Task task) => await task.WaitAsync(Limit);

        public static async Task Until(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow + Limit;
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "condition not met in time");
                await Task.Delay(20);
            }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
