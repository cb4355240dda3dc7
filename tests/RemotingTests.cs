using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Remoting;
using Xunit;

namespace Backend.Tests
{
    [Contract(1)]
    public interface IPoint
    {
        [Member(1)] int X { get; set; }
        [Member(2)] int Y { get; set; }
    }

    [ConstructClass(ConstructType.All)]
    public class Point : IPoint
    {
        public int X { get; set; }
        public int Y { get; set; }
    }

    /// <summary>
    /// A contract of API 2 alone, so that version 2 has a serializer, which carries IPoint
    /// </summary>
    [Contract(2)]
    public interface ISize
    {
        [Member(1)] int Width { get; set; }
    }

    [ConstructClass(ConstructType.All)]
    public class Size : ISize
    {
        public int Width { get; set; }
    }

    public interface IShapesService
    {
        event Action<string, IPoint> Moved;
    }

    public class ShapesService : RemotableService, IShapesService
    {
        public event Action<string, IPoint> Moved;
        public readonly TaskCompletionSource<bool> WaitStarted = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource<bool> WaitCancelled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        public ShapesService(IServerTransport transport) : base(transport, nameof(IShapesService), true) { }

        public int Add(int a, int b) => a + b;

        public async Task<string> DescribeAsync(string name, IPoint point)
        {
            await Task.Yield();
            return $"{name} at {point.X},{point.Y}";
        }

        public Task<int> Fail(string reason) => Task.FromException<int>(new InvalidOperationException(reason));

        public int Divide(int a, int b) => a / b;

        public Task<T> AskClient<T>(int clientID, string functionName, params object[] args) => DoRemoteFunctionAsync<T>(clientID, functionName, args).Task;

        public async Task<int> Wait(int value, CancellationToken token)
        {
            token.Register(() => WaitCancelled.TrySetResult(true));
            WaitStarted.TrySetResult(true);
            await Task.Delay(Timeout.Infinite, token);
            return value;
        }

        public void RaiseMoved(string name, IPoint point) => Moved?.Invoke(name, point);

        public int SubscriberCount(string eventName)
        {
            var subscriptions = (System.Collections.Concurrent.ConcurrentDictionary<string, ClientSubscriptions>)typeof(RemotableService)
                .GetField("_eventSubscriptions", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);
            return subscriptions.TryGetValue(eventName, out var subs) ? subs.GetInvokeList(null).Count : 0;
        }
    }

    public class Shapes : Remotable
    {
        public Shapes(string contractID, IClientTransport transport) : base(contractID, transport) { }

        public T Call<T>(string functionName, params object[] args) => DoRemoteFunction<T>(functionName, args);

        public Task<T> CallAsync<T>(string functionName, params object[] args) => DoRemoteFunctionAsync<T>(functionName, args);

        public int Half(int value) => value % 2 == 0 ? value / 2 : throw new ArgumentException("odd");

        public event Action<string, IPoint> Moved
        {
            add { SubscribeEvent(value); }
            remove { UnsubscribeEvent(value); }
        }
    }

    /// <summary>
    /// A server with one ShapesService on a free loopback port, and a way to connect clients to it
    /// </summary>
    public sealed class RemotingHost : IDisposable
    {
        static RemotingHost()
        {
            RemotableBase.ServerExceptionFormatter = ex => JsonConvert.SerializeObject(new[] { ex.GetType().Name, ex.Message });
            RemotableBase.ServerExceptionUnformatter = json =>
            {
                string[] parts = JsonConvert.DeserializeObject<string[]>(json);
                return new RemoteException($"{parts[0]}: {parts[1]}");
            };
            ContractHelper.Init(ConstructType.Server, typeof(RemotingHost).Assembly);
            ContractHelper.Init(ConstructType.Client, typeof(RemotingHost).Assembly);
        }

        public readonly BasicTcpServer Server = new BasicTcpServer(new APIInfo("2.0", 2, 1), "2.0");
        public readonly ShapesService Service;
        public readonly int Port = Waits.FreePort();
        readonly List<BasicTcpClient> _clients = new List<BasicTcpClient>();

        public RemotingHost()
        {
            Service = new ShapesService(Server);
            Server.Start(Port);
        }

        public async Task<BasicTcpClient> ConnectAsync(APIInfo apiInfo = null)
        {
            for (int attempt = 1; ; attempt++)
            {
                var client = new BasicTcpClient(apiInfo ?? new APIInfo("1.0", 1, 1));
                _clients.Add(client);
                try
                {
                    await Waits.Within(client.Connect("127.0.0.1", Port));
                    return client;
                }
                catch (SocketException) when (attempt < 50)
                {
                    await Task.Delay(100);
                }
            }
        }

        public async Task<Shapes> ConnectShapesAsync(APIInfo apiInfo = null)
        {
            var client = await ConnectAsync(apiInfo);
            return new Shapes(client.GetSingletonServiceIDByName(nameof(IShapesService)), client);
        }

        public void Dispose()
        {
            foreach (var client in _clients)
                client.Dispose();
            Server.Shutdown();
        }
    }

    public class RemotingTests : IDisposable
    {
        readonly RemotingHost _host = new RemotingHost();

        public void Dispose() => _host.Dispose();

        [Fact]
        public async Task HandshakeNegotiatesTheApiOrRefusesTheClient()
        {
            var client = await _host.ConnectAsync(new APIInfo("1.0", 1, 1));
            Assert.True(client.IsConnected);
            Assert.Equal(1, client.NegotiatedAPI);
            Assert.Equal("2.0", client.HandshakeResponse.AppVersion);

            var error = await Assert.ThrowsAsync<Exception>(() => _host.ConnectAsync(new APIInfo("9.0", 9, 5)));
            Assert.Equal("Client/Server versions are incompatible", error.Message);
            // the refused client closes its connection
            await Waits.Until(() => _host.Server.ClientCount == 1);
        }

        class Negotiator : ServerTransport
        {
            public HandshakeResponse Negotiate(HandshakeRequest request) => NegotiateHandshake(request);
        }

        [Theory]
        [InlineData(1, 3, 2, 3)] // same version
        [InlineData(1, 4, 3, 3)] // a newer client that still accepts the server's version
        [InlineData(1, 4, 4, 0)] // a newer client that does not
        [InlineData(1, 2, 1, 2)] // an older client within the server's range
        [InlineData(1, 1, 1, 0)] // an older client below it
        [InlineData(2, 3, 3, 0)] // another remoting protocol
        public void NegotiationFollowsBothRanges(int remotingVersion, int clientApi, int clientLowest, int expected)
        {
            var negotiator = new Negotiator { APIInfo = new APIInfo("1.0", 3, 2) };
            var reply = negotiator.Negotiate(new HandshakeRequest { RemotingVersion = remotingVersion, APIVersion = clientApi, LowestAPIVersion = clientLowest });
            Assert.Equal(expected, reply.NegotiatedAPI);
            Assert.Equal(expected == 0 ? "Client/Server versions are incompatible" : null, reply.Error);
        }

        [Fact]
        public async Task CallsCarryArgumentsContractsAndReturnValues()
        {
            // a blocking call right after connecting, off any synchronization context, as a console caller makes it
            var shapes = await Waits.Within(Task.Run(async () =>
            {
                var connected = await _host.ConnectShapesAsync();
                Assert.Equal(5, connected.Call<int>("Add", 2, 3));
                return connected;
            }));

            Assert.Equal(9, await Waits.Within(shapes.CallAsync<int>("Add", 4, 5)));
            Assert.Equal("corner at 7,8", await Waits.Within(shapes.CallAsync<string>("DescribeAsync", "corner", new Point { X = 7, Y = 8 })));

            var missing = await Assert.ThrowsAsync<RemoteException>(() => Waits.Within(shapes.CallAsync<int>("NoSuchMethod")));
            Assert.Equal("Exception: Method [NoSuchMethod]: could not be found.", missing.Message);

            // a second proxy of the same service on the same client: each gets its own reply
            var second = new Shapes(shapes.ContractID, shapes.Transport);
            Assert.Equal(3, await Waits.Within(second.CallAsync<int>("Add", 1, 2)));
            Assert.Equal(11, await Waits.Within(shapes.CallAsync<int>("Add", 5, 6)));

            // a contract of version 1 on a connection negotiated at API 2
            var atApi2 = await _host.ConnectShapesAsync(new APIInfo("1.0", 2, 1));
            Assert.Equal(2, ((BasicTcpClient)atApi2.Transport).NegotiatedAPI);
            Assert.Equal("edge at 3,4", await Waits.Within(atApi2.CallAsync<string>("DescribeAsync", "edge", new Point { X = 3, Y = 4 })));
        }

        [Fact]
        public async Task ErrorsReachTheCallerThroughTheFormattersBothWays()
        {
            var shapes = await _host.ConnectShapesAsync();
            var error = await Assert.ThrowsAsync<RemoteException>(() => Waits.Within(shapes.CallAsync<int>("Fail", "no shapes")));
            Assert.Equal("InvalidOperationException: no shapes", error.Message);
            error = await Assert.ThrowsAsync<RemoteException>(() => Waits.Within(shapes.CallAsync<int>("Divide", 1, 0)));
            Assert.Equal("DivideByZeroException: Attempted to divide by zero.", error.Message);

            // the service calls the client back
            int clientID = ((BasicTcpClient)shapes.Transport).HandshakeResponse.ClientID;
            Assert.Equal(2, await Waits.Within(_host.Service.AskClient<int>(clientID, "Half", 4)));
            error = await Assert.ThrowsAsync<RemoteException>(() => Waits.Within(_host.Service.AskClient<int>(clientID, "Half", 3)));
            Assert.Equal("ArgumentException: odd", error.Message);
            error = await Assert.ThrowsAsync<RemoteException>(() => Waits.Within(_host.Service.AskClient<int>(clientID, "NoSuchMethod")));
            Assert.Equal("Exception: Method [NoSuchMethod]: could not be found.", error.Message);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static WeakReference[] LetGo(string contractID, BasicTcpClient client)
        {
            var disposed = new Shapes(contractID, client);
            disposed.Dispose();
            var moved = new Shapes(contractID, client);
            moved.SetTransport(new BasicTcpClient(new APIInfo("1.0", 1, 1)));
            return new[] { new WeakReference(disposed), new WeakReference(moved) };
        }

        [Fact]
        public async Task ProxiesLetGoAreNotKeptAndDoNotStopTheOthers()
        {
            var client = await _host.ConnectAsync();
            var letGo = LetGo(_host.Service.ContractID, client);
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            Assert.All(letGo, proxy => Assert.False(proxy.IsAlive));

            var shapes = new Shapes(_host.Service.ContractID, client);
            Assert.Equal(5, await Waits.Within(shapes.CallAsync<int>("Add", 2, 3)));
        }

        [Fact]
        public async Task SubscribedClientGetsEventsUntilItUnsubscribes()
        {
            var shapes = await _host.ConnectShapesAsync();
            var received = new TaskCompletionSource<(string, IPoint)>(TaskCreationOptions.RunContinuationsAsynchronously);
            Action<string, IPoint> handler = (name, point) => received.TrySetResult((name, point));
            int sent = 0;
            _host.Server.SocketEventOccured += (type, text, bytes, items) => { if (type == SocketEventType.SendingMessage && text == "Moved") Interlocked.Increment(ref sent); };

            shapes.Moved += handler;
            await Waits.Until(() => _host.Service.SubscriberCount("Moved") == 1);
            _host.Service.RaiseMoved("square", new Point { X = 1, Y = 2 });
            var (name, point) = await Waits.Within(received.Task);
            Assert.Equal("square", name);
            Assert.Equal((1, 2), (point.X, point.Y));

            shapes.Moved -= handler;
            await Waits.Until(() => _host.Service.SubscriberCount("Moved") == 0);
            int before = sent;
            _host.Service.RaiseMoved("circle", new Point());
            Assert.Equal(before, sent);
        }

        [Fact]
        public async Task CancellationTokenCancelsTheServiceAndTheCaller()
        {
            var shapes = await _host.ConnectShapesAsync();
            using var cancel = new CancellationTokenSource();

            var call = shapes.CallAsync<int>("Wait", 1, cancel.Token);
            await Waits.Within(_host.Service.WaitStarted.Task);
            cancel.Cancel();

            Assert.True(await Waits.Within(_host.Service.WaitCancelled.Task));
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Waits.Within(call));
        }

        [Fact]
        public async Task SingletonServicesAreFoundByName()
        {
            var client = await _host.ConnectAsync();
            Assert.Equal(_host.Service.ContractID, client.GetSingletonServiceIDByName(nameof(IShapesService)));
            Assert.StartsWith("IShapesService-", _host.Service.ContractID);
            Assert.Throws<Exception>(() => client.GetSingletonServiceIDByName("IUnknownService"));
        }

        [Fact]
        public async Task DisconnectIsSeenOnBothSidesAndDropsSubscriptionsUntilAReconnect()
        {
            var shapes = await _host.ConnectShapesAsync();
            var client = (BasicTcpClient)shapes.Transport;
            var states = new List<ConnectionState>();
            client.ConnectionChangedEvent += (transport, state) => states.Add(state);
            var disconnected = new TaskCompletionSource<ClientInfo>(TaskCreationOptions.RunContinuationsAsynchronously);
            _host.Server.ClientDisconnectedEvent += info => disconnected.TrySetResult(info);
            shapes.Moved += (name, point) => { };
            await Waits.Until(() => _host.Service.SubscriberCount("Moved") == 1);

            client.Disconnect();

            Assert.Equal(new[] { ConnectionState.GracefullyDisconnected }, states);
            Assert.False(client.IsConnected);
            Assert.Equal(client.HandshakeResponse.ClientID, (await Waits.Within(disconnected.Task)).ID);
            Assert.Equal(0, _host.Service.SubscriberCount("Moved"));

            await Waits.Within(client.Connect("127.0.0.1", _host.Port));
            Assert.Equal(new[] { ConnectionState.GracefullyDisconnected, ConnectionState.Connected }, states);
            await Waits.Until(() => _host.Service.SubscriberCount("Moved") == 1);
            Assert.Equal(5, await Waits.Within(shapes.CallAsync<int>("Add", 2, 3)));
        }

        [Fact]
        public async Task DisposeClosesAConnectionWhoseHandshakeNeverCame()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var client = new BasicTcpClient(new APIInfo("1.0", 1, 1));
                _ = client.Connect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
                using var peer = await Waits.Within(listener.AcceptTcpClientAsync());

                client.Dispose();
                var buffer = new byte[256];
                while (await Waits.Within(peer.GetStream().ReadAsync(buffer, 0, buffer.Length)) > 0) { }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void SerializerKeepsAddressesAndUrisAndRefusesUnknownTypes()
        {
            var serializer = ContractHelper.Helpers[ConstructType.Client].GetSerializer(1);

            foreach (object value in new object[] { IPAddress.Parse("192.0.2.7"), IPAddress.Parse("::1"), new Uri("https://example.org/a?b=c") })
            {
                byte[] bytes = serializer.Serialize(value, out string typeName);
                Assert.Equal(value, serializer.Deserialize(typeName, bytes));
            }

            var error = Assert.Throws<TypeDeserializationException>(() => serializer.Deserialize("No.Such.Type", new byte[1]));
            Assert.Equal("No.Such.Type", error.UnknownTypeName);
            Assert.Equal(typeof(IPoint), serializer.TryGetContractType(typeof(Point)));
        }

        [Fact]
        public void EventHandlersSubscribeOnceAndUnsubscribeWhenEmpty()
        {
            var map = new EventCallbackMap();
            Action first = () => { };
            Action second = () => { };

            map.SetFirstCalled("Moved", first);
            Assert.Throws<Exception>(() => map.SetFirstCalled("Moved", second));
            map.Add("Moved", second);
            Assert.Equal(2, map.GetCount("Moved"));

            var handlers = map["Moved"];
            Assert.True(handlers.ShouldSubscribe());
            handlers.SetSubscribed();
            Assert.False(handlers.ShouldSubscribe());

            map.Remove("Moved", second);
            Assert.False(handlers.ShouldUnsubscribe());
            map.SetFirstCalled("Moved", null);
            Assert.True(handlers.ShouldUnsubscribe());
        }
    }
}
