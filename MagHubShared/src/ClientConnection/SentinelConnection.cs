using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using MagHubShared.Messaging.Messages.HubMessages;
using MagHubShared.Messaging.Messages.SentinelMessages;
using MagHubShared.Serialization;

namespace MagHubShared.ClientConnection
{
    /// <summary>
    /// One connection of an agent to the hub: the handshake, then framed messages both ways
    /// </summary>
    public class SentinelConnection
    {
        private readonly string _sentinelUniqueID;
        private readonly string _sentinelKey;
        private readonly string _machineID;
        private readonly string _version;
        private readonly int _platform;
        private readonly CancellationToken _shutdownToken;
        private WebSocket _webSocket;
        private int _closed;

        public event Action<Exception> ContextException;
        public event Action<SentinelConnection> Closed;

        public MessageReaderWriter MessageReaderWriter { get; private set; }

        public bool IsConnected => Volatile.Read(ref _closed) == 0 && MessageReaderWriter != null && _webSocket.State == WebSocketState.Open;

        /// <param name="shutdownToken">set when the client shuts down</param>
        public SentinelConnection(string sentinelUniqueID, string sentinelKey, string machineID, string version, int platform, CancellationToken shutdownToken)
        {
            _sentinelUniqueID = sentinelUniqueID;
            _sentinelKey = sentinelKey;
            _machineID = machineID;
            _version = version;
            _platform = platform;
            _shutdownToken = shutdownToken;
        }

        /// <summary>
        /// Opens the WebSocket to the sentinel path under the hub's address and reads the hub's handshake. A refusal
        /// throws ClientRejectedException.
        /// </summary>
        public async Task<SentinelConnectionHandshakeResponse> Connect(Uri hubEndPoint, Func<Uri, CancellationToken, Task<WebSocket>> webSocketFactory)
        {
            var builder = new UriBuilder(hubEndPoint)
            {
                Scheme = hubEndPoint.Scheme == Uri.UriSchemeHttps ? "wss" : "ws",
                Path = hubEndPoint.AbsolutePath.TrimEnd('/') + "/sentinel"
            };
            builder.SetQuery(new Dictionary<string, string>
            {
                { "id", _sentinelUniqueID },
                { "key", _sentinelKey },
                { "machineid", _machineID },
                { "version", _version },
                { "platform", _platform.ToString(CultureInfo.InvariantCulture) }
            });

            _webSocket = await webSocketFactory(builder.Uri, _shutdownToken);
            SentinelConnectionHandshakeResponse response;
            try
            {
                WebSocketReceiveResult result;
                (result, response) = await _webSocket.ReceiveAsync<SentinelConnectionHandshakeResponse>(Serializer.Instance, _shutdownToken);
                if (response == null)
                {
                    ClientRejectionMessage rejection = ClientRejectionMessage.TryDeserializeJson(result.CloseStatusDescription);
                    if (rejection != null)
                        throw new ClientRejectedException(rejection.Reason, rejection.Message);
                    throw new WebSocketException($"The hub closed the connection before its handshake: {result.CloseStatusDescription}");
                }
                if (response.ConnectionResult != StreamConnectionResult.Accepted)
                    throw new ClientRejectedException(response.ConnectionResult, $"The hub refused the connection: {response.ConnectionResult}");
            }
            catch
            {
                _webSocket.Dispose();
                throw;
            }
            MessageReaderWriter = new MessageReaderWriter(_webSocket, Serializer.Instance);
            return response;
        }

        /// <summary>
        /// Posts every message from the hub to the inbox until the socket closes or fails; answers
        /// the hub's heartbeats itself
        /// </summary>
        public void ConsumeInbox(BufferBlock<object> inbox)
        {
            Task.Run(async () =>
            {
                try
                {
                    object message;
                    while ((message = await MessageReaderWriter.ReadMessageAsync(_shutdownToken)) != null)
                    {
                        if (message is HeartbeatMessage)
                            await MessageReaderWriter.WriteMessageAsync(new HeartbeatPongMessage { UnixTimestampInMS = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
                        else
                            inbox.Post(message);
                    }
                }
                catch (Exception ex) when (!_shutdownToken.IsCancellationRequested)
                {
                    ContextException?.Invoke(ex);
                }
                catch (Exception)
                { }
                finally
                {
                    Close();
                }
            });
        }

        /// <summary>
        /// Sends without waiting; a failure is reported through ContextException
        /// </summary>
        public void SendMessage(object message)
        {
            SendMessageAsync(message).ContinueWith(t => ContextException?.Invoke(t.Exception.InnerException), TaskContinuationOptions.OnlyOnFaulted);
        }

        public Task SendMessageAsync(object message)
        {
            return MessageReaderWriter.WriteMessageAsync(message);
        }

        /// <summary>
        /// Closes the socket, with the closing handshake while it is open, and raises Closed once
        /// </summary>
        public void Close()
        {
            if (Interlocked.Exchange(ref _closed, 1) != 0)
                return;
            CloseSocketAsync();
            Closed?.Invoke(this);
        }

        private async void CloseSocketAsync()
        {
            try
            {
                if (_webSocket.IsSafeToClose())
                {
                    using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                        await _webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "closing", timeout.Token);
                }
            }
            catch (Exception)
            { }
            finally
            {
                _webSocket.Dispose();
            }
        }
    }
}
