using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Remoting;

namespace Examples
{
    [ServiceContract]
    public interface ICalculatorService
    {
        event Action<string> Computed;
    }

    /// <summary>
    /// Adds on the server and tells its subscribers what it computed
    /// </summary>
    public class CalculatorService : RemotableService, ICalculatorService
    {
        public event Action<string> Computed;

        public CalculatorService(IServerTransport transport) : base(transport, nameof(ICalculatorService), true) { }

        public int Add(int a, int b)
        {
            Computed?.Invoke($"{a} + {b} = {a + b}");
            return a + b;
        }

        public int Divide(int a, int b)
        {
            if (b == 0)
                throw new DivideByZeroException($"cannot divide {a} by zero");
            return a / b;
        }
    }

    /// <summary>
    /// The client's side of CalculatorService
    /// </summary>
    public class Calculator : Remotable
    {
        public Calculator(string contractID, IClientTransport transport) : base(contractID, transport) { }

        public int Add(int a, int b) => DoRemoteFunction<int>(nameof(Add), a, b);

        public Task<int> DivideAsync(int a, int b) => DoRemoteFunctionAsync<int>("Divide", a, b);

        public event Action<string> Computed
        {
            add { SubscribeEvent(value); }
            remove { UnsubscribeEvent(value); }
        }
    }

    public static class RemotingExample
    {
        public static async Task<int> Run(string[] args)
        {
            if (args.Length < 2 || !int.TryParse(args[0], out int a) || !int.TryParse(args[1], out int b))
            {
                Console.Error.WriteLine("usage: remoting <a> <b> [port]");
                return 2;
            }
            int port = args.Length > 2 ? int.Parse(args[2]) : FreePort();

            // the caller chooses how a service's exception crosses the wire
            RemotableBase.ServerExceptionFormatter = ex => JsonConvert.SerializeObject(new[] { ex.GetType().Name, ex.Message });
            RemotableBase.ServerExceptionUnformatter = json =>
            {
                string[] parts = JsonConvert.DeserializeObject<string[]>(json);
                return new Exception($"{parts[0]}: {parts[1]}");
            };
            ContractHelper.Init(ConstructType.Server, typeof(RemotingExample).Assembly);
            ContractHelper.Init(ConstructType.Client, typeof(RemotingExample).Assembly);

            var server = new BasicTcpServer(new APIInfo("1.0", 2, 1), "1.0");
            var service = new CalculatorService(server);
            server.Start(port);

            var client = await ConnectAsync(port);
            Console.WriteLine($"negotiated API: {client.NegotiatedAPI}");

            var calculator = new Calculator(client.GetSingletonServiceIDByName(nameof(ICalculatorService)), client);
            var received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            calculator.Computed += text => received.TrySetResult(text);

            Console.WriteLine($"{a} + {b} = {calculator.Add(a, b)}");
            if (await Task.WhenAny(received.Task, Task.Delay(TimeSpan.FromSeconds(5))) == received.Task)
                Console.WriteLine($"event Computed: {received.Task.Result}");
            else
                Console.WriteLine("event Computed: not received");

            try
            {
                await calculator.DivideAsync(a, 0);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"error from the service: {ex.Message}");
            }

            client.Disconnect();
            client.Dispose();
            server.Shutdown();
            return 0;
        }

        static async Task<BasicTcpClient> ConnectAsync(int port)
        {
            // the server begins listening shortly after Start
            for (int attempt = 1; ; attempt++)
            {
                var client = new BasicTcpClient(new APIInfo("1.0", 1, 1));
                try
                {
                    await client.Connect("127.0.0.1", port);
                    return client;
                }
                catch (SocketException) when (attempt < 50)
                {
                    client.Dispose();
                    await Task.Delay(100);
                }
            }
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
