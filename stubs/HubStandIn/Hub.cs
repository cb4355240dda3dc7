// Stand-in for the hub, the server that commands agents; the hub itself is not rebuilt here.
// It accepts the agent of one setup link on 127.0.0.1, answers its handshake, prints what it sends,
// keeps its heartbeat and hands it the messages it is given.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using MagHubShared;
using MagHubShared.ClientConnection;
using MagHubShared.Messaging.Messages.HubMessages;
using MagHubShared.Messaging.Messages.SentinelMessages;
using MagHubShared.Serialization;
using Newtonsoft.Json;

namespace HubStandIn
{
    public class Hub : IDisposable
    {
        private readonly MagHubConfigUrl _config;
        private readonly TextWriter _output;
        private readonly HttpListener _listener = new HttpListener();
        private readonly CancellationTokenSource _stopping = new CancellationTokenSource();
        private readonly ConcurrentDictionary<long, (WebSocket socket, MessageReaderWriter writer)> _agents = new ConcurrentDictionary<long, (WebSocket, MessageReaderWriter)>();
        private long _lastSentinelID;

        /// <summary>
        /// Raised for each message an agent sends, with the agent's SentinelID
        /// </summary>
        public event Action<long, object> MessageReceived;

        /// <summary>
        /// Raised when an agent's socket ends, with its SentinelID
        /// </summary>
        public event Action<long> AgentClosed;

        /// <summary>
        /// Heartbeats go out while this is true
        /// </summary>
        public bool SendHeartbeats { get; set; } = true;

        public int AgentCount => _agents.Count;

        public Hub(MagHubConfigUrl config, TextWriter output)
        {
            _config = config;
            _output = output;
            Uri server = config.MagHubServers[0];
            _listener.Prefixes.Add($"http://{server.Host}:{server.Port}/");
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(AcceptAgents);
        }

        private async Task AcceptAgents()
        {
            while (!_stopping.IsCancellationRequested)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (_stopping.IsCancellationRequested)
                {
                    return;
                }
                _ = Task.Run(() => ServeAgent(context));
            }
        }

        private async Task ServeAgent(HttpListenerContext context)
        {
            if (!context.Request.IsWebSocketRequest || context.Request.Url.AbsolutePath != _config.MagHubServers[0].AbsolutePath.TrimEnd('/') + "/sentinel")
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                return;
            }
            WebSocket socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            var query = context.Request.QueryString;
            if (query["id"] != _config.UniqueID || query["key"] != _config.SecurityKey)
            {
                _output.WriteLine($"refused agent {query["id"]}: wrong id or key");
                string rejection = JsonConvert.SerializeObject(new ClientRejectionMessage { Reason = StreamConnectionResult.InvalidCredentials, Message = "Unknown agent id or key" });
                await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, rejection, _stopping.Token);
                socket.Dispose();
                return;
            }

            long sentinelID = Interlocked.Increment(ref _lastSentinelID);
            var handshake = new SentinelConnectionHandshakeResponse { ConnectionResult = StreamConnectionResult.Accepted, SentinelID = sentinelID };
            await socket.SendAsync(new ArraySegment<byte>(Serializer.Instance.Pack(handshake)), WebSocketMessageType.Binary, true, _stopping.Token);
            var readerWriter = new MessageReaderWriter(socket, Serializer.Instance);
            _agents[sentinelID] = (socket, readerWriter);
            _output.WriteLine($"agent {sentinelID} connected: {query["id"]} on {query["machineid"]}, version {query["version"]}, platform {query["platform"]}");
            try
            {
                object message;
                while ((message = await readerWriter.ReadMessageAsync(_stopping.Token)) != null)
                {
                    _output.WriteLine($"agent {sentinelID}: {message.GetType().Name} {JsonConvert.SerializeObject(message)}");
                    if (message is SetHeartbeatIntervalMessage heartbeat)
                        _ = SendHeartbeatsAsync(sentinelID, readerWriter, heartbeat.Interval);
                    MessageReceived?.Invoke(sentinelID, message);
                }
                if (socket.State == WebSocketState.CloseReceived)
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, _stopping.Token);
            }
            catch (Exception ex) when (!_stopping.IsCancellationRequested)
            {
                _output.WriteLine($"agent {sentinelID} failed: {ex.Message}");
            }
            catch (Exception)
            { }
            _agents.TryRemove(sentinelID, out _);
            _output.WriteLine($"agent {sentinelID} closed");
            AgentClosed?.Invoke(sentinelID);
            socket.Dispose();
        }

        private async Task SendHeartbeatsAsync(long sentinelID, MessageReaderWriter readerWriter, TimeSpan interval)
        {
            try
            {
                while (_agents.ContainsKey(sentinelID) && SendHeartbeats)
                {
                    await readerWriter.WriteMessageAsync(new HeartbeatMessage { Timestamp = DateTime.UtcNow }, _stopping.Token);
                    await Task.Delay(interval, _stopping.Token);
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Sends a message to every connected agent
        /// </summary>
        public async Task SendAsync(object message)
        {
            foreach (var agent in _agents.Values)
                await agent.writer.WriteMessageAsync(message, _stopping.Token);
        }

        /// <summary>
        /// Sends a line typed as "MessageTypeName json", the type found among the hub's message types
        /// </summary>
        public async Task<bool> SendLineAsync(string line)
        {
            string[] parts = line.Trim().Split(new[] { ' ' }, 2);
            Type type = TypeMapping.ReverseMessageTypeTree.Keys.FirstOrDefault(t => t.Name == parts[0]);
            if (type == null)
            {
                _output.WriteLine($"unknown message type: {parts[0]}");
                return false;
            }
            object message = JsonConvert.DeserializeObject(parts.Length > 1 ? parts[1] : "{}", type);
            await SendAsync(message);
            _output.WriteLine($"sent {type.Name} to {_agents.Count} agent(s)");
            return true;
        }

        public void Dispose()
        {
            _stopping.Cancel();
            foreach (var agent in _agents.Values)
                agent.socket.Abort();
            _listener.Close();
        }
    }
}
