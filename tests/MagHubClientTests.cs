using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using HubStandIn;
using MagHubClient;
using MagHubShared;
using MagHubShared.ClientConnection;
using MagHubShared.Data_Transfer_Objects;
using MagHubShared.Messaging.Messages.HubMessages;
using MagHubShared.Messaging.Messages.MagnetoMessages;
using MagHubShared.Messaging.Messages.SentinelMessages;
using MagHubShared.Serialization;
using MagHubShared.SessionSyncState;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// Renames, types and orders one interface, as a platform's own logic would
    /// </summary>
    class RenamingPlatformLogic : NetworkInterfacePlatformSpecificLogic
    {
        readonly string _raw;
        public RenamingPlatformLogic(string raw) { _raw = raw; }
        public Dictionary<string, string> GetRegisteredNameForInterface() => new Dictionary<string, string> { { _raw, "Renamed " + _raw } };
        public Dictionary<string, string> GetInterfaceTypeForInterfaceMap() => new Dictionary<string, string> { { _raw, "Special" } };
        public string GetIdForInterfaceUsedForTarget(string target) => _raw;
        public List<WirelessNetworkInterfaceSignalInformation> GetWirelessNetworkInterfaceSignalQuality() =>
            new List<WirelessNetworkInterfaceSignalInformation> { new WirelessNetworkInterfaceSignalInformation(_raw, 70, 10, "net") };
        public List<string> InterfaceNamesInOrder() => new List<string> { "nothing", _raw };
    }

    public sealed class MagHubClientTests : IDisposable
    {
        const string Id = "ybndrfg8", Key = "ejkmcpqx";

        readonly List<IDisposable> _disposables = new List<IDisposable>();
        readonly List<SentinelClient> _clients = new List<SentinelClient>();
        readonly ConcurrentQueue<object> _hubReceived = new ConcurrentQueue<object>();
        readonly ConcurrentQueue<Exception> _contextExceptions = new ConcurrentQueue<Exception>();

        public void Dispose()
        {
            SentinelNetworkInterfaceHelper.PlatformSpecificLogic = null;
            foreach (var client in _clients)
                client.Close();
            foreach (var disposable in _disposables)
                disposable.Dispose();
        }

        static MagHubConfigUrl Link(string key, params int[] ports) =>
            MagHubConfigUrl.Create(MagHubConfigMode.Sentinel, Id, key, ports.Select(p => new Uri($"http://127.0.0.1:{p}/")).ToArray());

        Hub StartHub(MagHubConfigUrl link)
        {
            var hub = new Hub(link, TextWriter.Null);
            hub.MessageReceived += (sentinelID, message) => _hubReceived.Enqueue(message);
            hub.Start();
            _disposables.Add(hub);
            return hub;
        }

        SentinelClient NewClient(MagHubConfigUrl link, TimeSpan? heartbeat = null, SentinelInfo info = null)
        {
            var client = new SentinelClient(link, "machine-1", "2.0.1.0", 1, () => info, heartbeatInterval: heartbeat);
            client.ContextException += (ex, silent) => _contextExceptions.Enqueue(ex);
            _clients.Add(client);
            return client;
        }

        async Task<(Hub, SentinelClient)> ConnectedAsync(TimeSpan? heartbeat = null, SentinelInfo info = null)
        {
            int port = Waits.FreePort();
            var hub = StartHub(Link(Key, port));
            var client = NewClient(Link(Key, port), heartbeat, info);
            var established = Signal(h => client.ConnectionStateChanged += s => { if (s == MagHubClientConnectionState.ConnectionEstablished) h(); });
            client.StartConnectionMaintainer();
            await Waits.Within(established);
            return (hub, client);
        }

        static Task Signal(Action<Action> subscribe)
        {
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            subscribe(() => done.TrySetResult(true));
            return done.Task;
        }

        async Task<T> HubGets<T>()
        {
            T found = default;
            await Waits.Until(() => (found = _hubReceived.OfType<T>().FirstOrDefault()) != null);
            return found;
        }

        static Task MaintainerStopped(SentinelClient client) => Waits.Until(() =>
            typeof(SentinelClient).GetField("_connectionMaintainerTask", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(client) is Task t && t.IsCompleted);

        [Fact]
        public async Task ConnectionMaintainerConnects()
        {
            // a hub server whose address has a path
            var link = MagHubConfigUrl.Create(MagHubConfigMode.Sentinel, Id, Key, new[] { new Uri($"http://127.0.0.1:{Waits.FreePort()}/hub") });
            StartHub(link);
            var client = NewClient(link);
            var states = new ConcurrentQueue<MagHubClientConnectionState>();
            client.ConnectionStateChanged += states.Enqueue;
            var established = Signal(h => client.ConnectionEstablishedAsync += () => { h(); return Task.CompletedTask; });

            client.StartConnectionMaintainer();
            await Waits.Within(established);

            Assert.Equal(new[] { MagHubClientConnectionState.AttemptingConnection, MagHubClientConnectionState.ConnectionEstablished }, states);
            Assert.Equal(1, client.SentinelID);
            Assert.True(client.IsConnected);
        }

        [Fact]
        public async Task WrongKeyIsRejectedAndRetried()
        {
            int port = Waits.FreePort();
            StartHub(Link(Key, port));
            var client = NewClient(Link("ejkmcpqy", port));
            var reasons = new ConcurrentQueue<StreamConnectionResult>();
            client.ConnectionRejected += reasons.Enqueue;

            client.StartConnectionMaintainer();
            await Waits.Until(() => reasons.Count >= 2);

            Assert.All(reasons, r => Assert.Equal(StreamConnectionResult.InvalidCredentials, r));
            Assert.Equal("Unknown agent id or key", client.LastConnectionErrorMessage);
            Assert.False(client.IsConnected);
        }

        [Theory]
        [InlineData(StreamConnectionResult.GoingOnHold)]
        [InlineData(StreamConnectionResult.MagHubIsShuttingDown)]
        public async Task HubGoingAwayEndsTheRetrying(StreamConnectionResult answer)
        {
            int port = Waits.FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            _disposables.Add(listener);
            int connections = 0;
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    Interlocked.Increment(ref connections);
                    var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
                    byte[] handshake = Serializer.Instance.Pack(new SentinelConnectionHandshakeResponse { ConnectionResult = answer });
                    await socket.SendAsync(new ArraySegment<byte>(handshake), WebSocketMessageType.Binary, true, CancellationToken.None);
                }
            });
            var client = NewClient(Link(Key, port));
            var rejected = new TaskCompletionSource<StreamConnectionResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            client.ConnectionRejected += r => rejected.TrySetResult(r);

            client.StartConnectionMaintainer();

            Assert.Equal(answer, await Waits.Within(rejected.Task));
            await MaintainerStopped(client);
            Assert.Equal(1, connections);
            Assert.Equal(MagHubClientConnectionState.NotConnected, client.ConnectionState);
        }

        [Fact]
        public async Task WrapperKeepsMessagesWholeAndEndsItsWaits()
        {
            int port = Waits.FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            _disposables.Add(listener);
            var accepted = Task.Run(async () => (await (await listener.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket);
            var wrapper = new WebSocketSharpClientWrapper();
            await Waits.Within(wrapper.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), CancellationToken.None));
            var server = await Waits.Within(accepted);

            await wrapper.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes("hel")), WebSocketMessageType.Text, false, CancellationToken.None);
            await wrapper.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes("lo")), WebSocketMessageType.Text, true, CancellationToken.None);
            var (sent, text) = await Waits.Within(server.ReceiveStringMessageAsync());
            Assert.Equal((WebSocketMessageType.Text, "hello"), (sent.MessageType, text));

            // the server closes first: closing after it returns, and the close is read
            await Waits.Within(server.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None));
            await Waits.Until(() => wrapper.State == WebSocketState.Closed);
            await Waits.Within(wrapper.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None));
            var buffer = new ArraySegment<byte>(new byte[16]);
            Assert.Equal(WebSocketMessageType.Close, (await Waits.Within(wrapper.ReceiveAsync(buffer, CancellationToken.None))).MessageType);

            // an abort ends a receive that waits
            var waiting = wrapper.ReceiveAsync(buffer, CancellationToken.None);
            wrapper.Abort();
            await Assert.ThrowsAsync<InvalidOperationException>(() => Waits.Within(waiting));
        }

        [Fact]
        public async Task MissingHubMovesToTheNextServerAndConnectsOnceItIsUp()
        {
            int missing = Waits.FreePort(), later = Waits.FreePort();
            var client = NewClient(Link(Key, missing, later));
            var failed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            client.ContextException += (ex, silent) => failed.TrySetResult(true);
            var established = Signal(h => client.ConnectionStateChanged += s => { if (s == MagHubClientConnectionState.ConnectionEstablished) h(); });

            client.StartConnectionMaintainer();
            await Waits.Within(failed.Task);
            Assert.Equal(new Uri($"http://127.0.0.1:{later}/"), client.HubEndPoint);
            StartHub(Link(Key, later));

            await Waits.Within(established);
            Assert.Equal(new Uri($"http://127.0.0.1:{later}/"), client.HubEndPoint);
            client.FailHubCurrentEndpoint();
            Assert.Equal(new Uri($"http://127.0.0.1:{missing}/"), client.HubEndPoint);
        }

        [Fact]
        public async Task HubGetsWhatTheClientSends()
        {
            var info = new SentinelInfo { Platform = 2, ServiceRunning = true, Version = "2.0.1.0", MachineID = "m-1", MachineName = "box", ClientDetails = "{\"os\":\"linux\"}" };
            var (hub, client) = await ConnectedAsync(info: info);

            client.SendClientDetails();
            var details = await HubGets<ClientDetailsMessage>();
            Assert.Equal((Id, (byte)2, true, "2.0.1.0", "m-1", "box", info.ClientDetails),
                (details.UniqueID, (byte)details.Platform, details.ServiceRunning, details.Version, details.MachineID, details.MachineName, details.ClientDetails));

            client.SendSentinelNetworkInterfaceData("req-1");
            client.SendSentinelNetworkInterfaceData();
            await Waits.Until(() => _hubReceived.OfType<SentinelNetworkInterfaceDataResult>().Count() == 2);
            var results = _hubReceived.OfType<SentinelNetworkInterfaceDataResult>().ToList();
            Assert.Equal("req-1", results[0].RequestId);
            Assert.True(Guid.TryParse(results[1].RequestId, out _));
            Assert.NotEmpty(results[0].NicData);

            client.SendAutoUpdateProgress("50%");
            Assert.Equal("50%", (await HubGets<AutoUpdateProgressMessage>()).ProgressMessage);
            client.SendSidekickTargetLookupResult(new SidekickTargetLookupResultMessage { SpecialName = "{{GatewayIP}}", LndDevices = new[] { new LndDeviceData { IP = "10.0.0.1" } } });
            var lookup = await HubGets<SidekickTargetLookupResultMessage>();
            Assert.Equal(("{{GatewayIP}}", "10.0.0.1"), (lookup.SpecialName, lookup.LndDevices[0].IP));
            client.PostOutboundMessage(new CommandResultsMessage { Success = true, RequestId = "posted" });
            Assert.Equal("posted", (await HubGets<CommandResultsMessage>()).RequestId);
            await client.SendOutboundMessage(new SendDataCommandResultsMessage { RequestId = "sent" });
            Assert.Equal("sent", (await HubGets<SendDataCommandResultsMessage>()).RequestId);

            var offline = NewClient(Link(Key, Waits.FreePort()));
            Assert.False(await (Task<bool>)offline.SendOutboundMessage(new CommandResultsMessage()));
        }

        [Fact]
        public async Task HubMessagesReachTheHandlers()
        {
            var (hub, client) = await ConnectedAsync();
            var received = new ConcurrentQueue<object>();
            client.MessageReceivedAsync += message => { received.Enqueue(message); return Task.FromResult(!(message is BetaEndedMessage)); };
            var closed = new TaskCompletionSource<CloseMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
            client.SentinelSessionClosedAsync += message => { closed.TrySetResult(message); return Task.CompletedTask; };
            var peeked = client.WaitForResponse<VersionUpdateMessage>(m => m.Version == "3.0", PeekOnly: true);
            var awaited = client.WaitForResponse<VersionUpdateMessage>(m => m.Version == "3.0");

            await hub.SendAsync(new VersionUpdateMessage { Version = "2.9" });
            await hub.SendAsync(new VersionUpdateMessage { Version = "3.0" });
            await hub.SendAsync(new CloseMessage { SentinelID = 1, SessionID = 7 });
            await hub.SendLineAsync("BetaEndedMessage {\"Message\":\"over\"}");

            Assert.Equal("3.0", (await Waits.Within(peeked)).Version);
            Assert.Equal("3.0", (await Waits.Within(awaited)).Version);
            Assert.Equal(7, (await Waits.Within(closed.Task)).SessionID);
            await Waits.Until(() => received.Count == 4);
            Assert.Equal(new[] { "2.9", "3.0" }, received.OfType<VersionUpdateMessage>().Select(m => m.Version));
            await Waits.Until(() => _contextExceptions.Any(e => e.Message.Contains("BetaEndedMessage was not handled")));
        }

        [Fact]
        public async Task HeartbeatsKeepTheConnectionAndTheirLossReconnects()
        {
            var (hub, client) = await ConnectedAsync(TimeSpan.FromMilliseconds(300));
            Assert.Equal(TimeSpan.FromMilliseconds(300), (await HubGets<SetHeartbeatIntervalMessage>()).Interval);
            await Waits.Until(() => _hubReceived.OfType<HeartbeatPongMessage>().Count() >= 3);
            Assert.Equal(1, client.SentinelID);

            var reconnected = Signal(h => client.ConnectionStateChanged += s => { if (s == MagHubClientConnectionState.ConnectionEstablished) h(); });
            hub.SendHeartbeats = false;

            await Waits.Within(reconnected);
            Assert.Equal(2, client.SentinelID);
            Assert.Contains(_contextExceptions, e => e is TimeoutException);
        }

        [Fact]
        public async Task SyncStatesAreReplacedBySessionAndFound()
        {
            var client = NewClient(Link(Key, Waits.FreePort()));
            SentinelSessionSyncState[] updated = null;
            client.SyncStatesUpdatedAsync += states => { updated = states; return Task.CompletedTask; };

            client.AddSessionSyncState(new SentinelSessionSyncState { SessionID = 1, SessionUniqueID = "a", LastRouteID = 1 });
            var update = new SentinelSessionSyncState { SessionID = 1, SessionUniqueID = "a", LastRouteID = 9 };
            await client.UpdateMatchingSyncStateListAsync(new[] { update });
            update.LastRouteID = 10;

            Assert.Equal(9, client.GetSyncStateForSession(1).LastRouteID);
            Assert.Same(update, Assert.Single(updated));
            var error = Assert.Throws<ArgumentException>(() => client.GetSyncStateForSession(2));
            Assert.Equal(2L, error.Data["SessionID"]);
        }

        [Fact]
        public async Task CloseEndsTheConnectionForGood()
        {
            var (hub, client) = await ConnectedAsync();
            var hubSawClose = Signal(h => hub.AgentClosed += id => h());
            var closed = Signal(h => client.Closed += h);

            client.Close();

            await Waits.Within(closed);
            await Waits.Within(hubSawClose);
            await MaintainerStopped(client);
            Assert.Equal(0, hub.AgentCount);
            Assert.False(client.IsConnected);
        }

        [Fact]
        public void NetworkInterfacesFollowThePlatformLogic()
        {
            var plain = SentinelNetworkInterfaceHelper.GetNetworkInterfaces();
            Assert.NotEmpty(plain);
            Assert.All(plain, nic => Assert.Equal((nic.RawName, -1), (nic.Name, nic.SignalPercentage)));
            Assert.Null(SentinelNetworkInterfaceHelper.GetIdForInterfaceUsedForTarget("host"));

            string raw = plain[0].RawName;
            SentinelNetworkInterfaceHelper.PlatformSpecificLogic = new RenamingPlatformLogic(raw);
            var renamed = SentinelNetworkInterfaceHelper.GetNetworkInterfaces().Single(nic => nic.RawName == raw);

            Assert.Equal(("Renamed " + raw, "Special", 70, 10, "net", 1), (renamed.Name, renamed.Type, renamed.SignalPercentage, renamed.NoisePercentage, renamed.Ssid, renamed.Ipv4Priority));
            Assert.Equal(raw, SentinelNetworkInterfaceHelper.GetIdForInterfaceUsedForTarget("host"));
        }

        [Fact]
        public async Task InjectorReleasesFittingWaiters()
        {
            var injector = new BufferBlockInjector();
            var peek = injector.WaitForResponse<CloseMessage>(null, true, CancellationToken.None);
            Assert.False(injector.ReleaseAwaitersAndPossiblyHandle(new CloseMessage { SessionID = 1 }));
            Assert.Equal(1, (await peek).SessionID);

            var take = injector.WaitForResponse<CloseMessage>(m => m.SessionID == 2, false, CancellationToken.None);
            Assert.False(injector.ReleaseAwaitersAndPossiblyHandle(new CloseMessage { SessionID = 1 }));
            Assert.False(injector.ReleaseAwaitersAndPossiblyHandle(new PauseMessage { SessionID = 2 }));
            Assert.True(injector.ReleaseAwaitersAndPossiblyHandle(new CloseMessage { SessionID = 2 }));
            Assert.Equal(2, (await take).SessionID);
            Assert.False(injector.ReleaseAwaitersAndPossiblyHandle(new CloseMessage { SessionID = 2 }));

            using var cancel = new CancellationTokenSource();
            var cancelled = injector.WaitForResponse<CloseMessage>(null, false, cancel.Token);
            cancel.Cancel();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled);
            Assert.False(injector.ReleaseAwaitersAndPossiblyHandle(new CloseMessage()));
        }
    }
}
