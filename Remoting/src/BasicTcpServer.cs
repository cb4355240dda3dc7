/*
 * TCP server transport. Start begins two loops: one accepts connections and starts a reader task
 * per client, the other runs queued service calls. Each reader parses frames made of a 5-byte
 * header and a payload. It answers handshakes by negotiating an API version, and turns messages
 * into replies, cancellations or queued service calls. Outgoing frames go through one
 * ClientSendServicer per client, created on first send. A single cancellation source ends both
 * loops and suppresses connect, disconnect and received events once Shutdown or
 * StopListeningForClients runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Remoting;


namespace Remoting
{
    public class BasicTcpServer : ServerTransport, IServerTransport, IDisposable
    {
        public event ClientMessageReceivedHandler MessageReceivedEvent;
        public event Action<Message> TraceMessage;
        public event EventHandler<Exception> ContextExceptionEvent;
        public event SocketEventHandler SocketEventOccured;
        public event ClientChangedHandler ClientDisconnectedEvent;
        public event ClientChangedHandler ClientConnectedEvent;
        public event ClientChangedHandler ClientConnectionStartedEvent;
        public event Action<HandshakeResponse> BeforeSendHandshakeResponse;


        /// <summary>
        /// Copied into every handshake response.
        /// </summary>
        string _appVersion;
        TcpListener tcpListener = null;
        /// <summary>
        /// Registered services keyed by ContractID; incoming messages are routed by their Contract
        /// field.
        /// </summary>
        ConcurrentDictionary<string, RemotableService> _services = new ConcurrentDictionary<string, RemotableService>();
        /// <summary>
        /// Service name to ContractID, copied into each handshake response and returned by
        /// GetServiceSingletons.
        /// </summary>
        ConcurrentDictionary<string, string> _serviceSingletons = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Token sources for cancelable calls, keyed by the message's cancellation id so a later
        /// CancelInvoke message can find them; the dispatcher removes and disposes each one when
        /// its call ends.
        /// </summary>
        ConcurrentDictionary<string, CancellationTokenSource> _serviceCancellations = new ConcurrentDictionary<string, CancellationTokenSource>();
        /// <summary>
        /// Shared by the listener loop, the dispatcher loop and the event guards; nothing here
        /// resets it, so after cancellation both loops exit at their first check.
        /// </summary>
        CancellationTokenSource _cancelToken = new CancellationTokenSource();
        /// <summary>
        /// Filled by client readers and drained by ServiceMessageDispatcher, so reading a socket
        /// never waits for a service call to finish.
        /// </summary>
        BufferBlock<(BasicClientInfo client, RemotableService service, Message message, CancellationTokenSource cancelSource)> _serviceMessageQueue =
            new BufferBlock<(BasicClientInfo client, RemotableService service, Message message, CancellationTokenSource cancelSource)>();
        ContractHelper _contractHelper;
        /// <summary>
        /// Connected clients keyed by ClientInfo.ID; an entry lives from the start of ClientReader
        /// until RemoveClient.
        /// </summary>
        ConcurrentDictionary<int, BasicClientInfo> _clients = new ConcurrentDictionary<int, BasicClientInfo>();

        /// <summary>
        /// Per-client send queues, created lazily on first send and stopped in RemoveClient.
        /// </summary>
        ConcurrentDictionary<int, ClientSendServicer> _clientSendServicers = new ConcurrentDictionary<int, ClientSendServicer>();

        public BasicTcpServer(APIInfo apiInfo, string appVersion)
        {
            APIInfo = apiInfo;
            _appVersion = appVersion;
            // Server-side helper that maps a negotiated API version to its serializer.
            _contractHelper = ContractHelper.Helpers[ConstructType.Server];



        }
        #region Public Methods

        #region ServerTransport Methods
        ///<Summary>Begin listening for clients on the specified port</Summary>
        public void Start(int port, bool allowExternalConnections = false)
        {
            // Loopback only unless external connections are allowed; Any accepts on all
            // interfaces.
            var address = allowExternalConnections ? IPAddress.Any : IPAddress.Loopback;
            tcpListener = new TcpListener(address, port);
            // The listener socket is not started here; ListenForClients starts it on its first
            // pass.
            var listener = Task.Factory.StartNew(async () => { await ListenForClients(); }, TaskCreationOptions.LongRunning);
            listener.ContinueWith(t => ContextExceptionEvent?.Invoke(this, t.Exception),
                                         TaskContinuationOptions.OnlyOnFaulted);

            // Unwrap makes the continuation observe the dispatcher's own failure rather than the
            // outer task that merely launches it.
            Task.Factory.StartNew(async () => { await ServiceMessageDispatcher(); }, TaskCreationOptions.LongRunning).Unwrap()
                .ContinueWith(t => ContextExceptionEvent?.Invoke(this, t.Exception), TaskContinuationOptions.OnlyOnFaulted);
        }
        async Task ServiceMessageDispatcher()
        {
            // Caps service calls in flight at 25: a slot is taken before dequeuing and released in
            // the call's continuation, so a 26th item stays in the queue until one finishes.
            SemaphoreSlim semaphore = new SemaphoreSlim(25);
            // Running calls with a description and the key used to clean up their cancellation
            // source; awaited before the dispatcher returns.
            ConcurrentDictionary<Task, (string desc, string cancelToken)> tasks = new ConcurrentDictionary<Task, (string desc, string cancelToken)>();
            while (!_cancelToken.IsCancellationRequested)
            {
                await semaphore.WaitAsync(_cancelToken.Token);
                var action = await _serviceMessageQueue.ReceiveAsync(_cancelToken.Token);
                // Task.Run moves the service call off the dispatcher so the loop can keep
                // dequeuing; the continuation runs whether the call succeeds or throws.
                Task callNextTask = Task.Run(async () =>
                {
                    await action.service.OnMessageReceived(action.client, action.message, action.cancelSource?.Token ?? default);
                }).ContinueWith((t) =>
                {
                    semaphore.Release();
                    tasks.TryRemove(t, out _);
                    // Only cancelable calls got a token source; it is removed from the lookup
                    // before disposal so a later CancelInvoke no longer finds it.
                    if (action.cancelSource != null)
                    {
                        _serviceCancellations.TryRemove(action.message.GetCancellationTokenId(), out _);
                        action.cancelSource.Dispose();
                    }
                    // Service exceptions are reported, not rethrown, so one failing call does not
                    // stop the dispatcher.
                    if (t.Exception != null)
                    {
                        ContextExceptionEvent?.Invoke(this, t.Exception);
                    }
                }, TaskContinuationOptions.ExecuteSynchronously);
                // Added after the continuation is attached, so a very fast call may already have
                // run its TryRemove and is stored here completed; the sweep below clears such
                // entries.
                tasks.TryAdd(callNextTask, (action.service.GetMemberName(nameof(ServiceMessageDispatcher)) + ":" + action.message.FunctionName, action.message.Contract + "_" + action.message.MessageID.ToString()));
                foreach (var d in tasks)
                {
                    // Removes completed tasks and disposes any token source still registered under
                    // their stored key.
                    if (d.Key.IsCompleted && tasks.TryRemove(d.Key, out var finishedTaskInfo) && _serviceCancellations.TryRemove(finishedTaskInfo.cancelToken, out var tokenSource))
                    {
                        tokenSource.Dispose();
                    }
                }
            }
            // Lets calls already started finish before the dispatcher task completes.
            await Task.WhenAll(tasks.Keys);
        }
        async Task ListenForClients()
        {
            Thread.CurrentThread.Name = "Remoting/TcpServer/ClientConnectListener";
            try
            {
                while (!_cancelToken.IsCancellationRequested)
                {
                    try
                    {
                        // The listener is started here, after a 100 ms delay. If starting it
                        // throws a SocketException, the catch below swallows it and the next pass
                        // retries, because IsBound is still false.
                        if (!tcpListener.Server.IsBound)
                        {
                            await Task.Delay(100);
                            tcpListener.Start();
                        }
                        TcpClient tcpClient = await tcpListener.AcceptTcpClientAsync();
                        // Disables Nagle so small frames are sent without coalescing delay.
                        tcpClient.NoDelay = true;
                        // Fired before the client is registered or handshaken, carrying only its
                        // endpoint.
                        ClientConnectionStartedEvent?.Invoke(new ClientInfo() { EndPoint = tcpClient.Client.RemoteEndPoint });
#pragma warning disable 4014
                        // Not awaited, so each client is read on its own task while this loop
                        // accepts the next connection.
                        ClientReader(tcpClient);
#pragma warning restore 4014
                    }
                    catch (SocketException) // TcpClient.AcceptTcpClient may throw this if it the TCP listener crashes or hears a TCP reset
                    {

                    }
                }
            }
            catch (ObjectDisposedException)
            {
                // Stopping the listener during shutdown ends the pending accept with this
                // exception; treated as a normal exit.
                return;
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                // Errors that arrive after cancellation come from shutting down and are not
                // reported.
                if (!_cancelToken.IsCancellationRequested)
                {
                    ContextExceptionEvent?.Invoke(this, ex);
                }
            }
            finally
            {
                // Runs on every exit path; tcpListener may already be null after Shutdown.
                tcpListener?.Stop();
            }
        }

        async Task ClientReader(TcpClient tcpClient)
        {
            NetworkStream clientStream = tcpClient.GetStream();
            BasicClientInfo clientInfo = new BasicClientInfo();
            clientInfo.TcpClient = tcpClient;
            clientInfo.Stream = clientStream;
            // If another entry already holds this ID the connection is abandoned without reading
            // any frames.
            if (!_clients.TryAdd(clientInfo.ID, clientInfo))
            {
                ContextExceptionEvent?.Invoke(this, new Exception("Could not add new client to server client dictionary"));
                return;
            }
            // Header layout: byte 0 is the TransportDirective, bytes 1 to 4 the payload length as
            // an Int32 in machine byte order; the buffer is reused for every frame.
            byte[] headerBytes = new byte[5];
            while (true)
            {
                try
                {
                    var read = await TransportHelper.ReadBytesAsync(clientStream, headerBytes, headerBytes.Length).ConfigureAwait(false);
                    // -1 means the stream ended before the header was complete, so the client is
                    // treated as disconnected.
                    if (read == -1)
                    {
                        break;
                    }
                    var directive = (TransportDirective)headerBytes[0];
                    var messageSize = BitConverter.ToInt32(headerBytes, 1);
                    // A negative length cannot describe a payload, so the connection is dropped.
                    if (messageSize < 0)
                    {
                        break;
                    }
                    // Returns null when the stream ends part-way through the payload.
                    var bytes = await ReadMessageBytesAsync(clientStream, messageSize).ConfigureAwait(false);

                    if (bytes == null)
                    {
                        break;
                    }

                    FireSocketEvent(SocketEventType.Received, null, messageSize);

                    if (directive == TransportDirective.Message)
                    {
                        // Before a successful handshake there is no negotiated serializer, so the
                        // message is dropped and a handshake frame is sent instead.
                        if (clientInfo.NegotiatedAPI <= 0)
                        {
                            InitHandshake(clientInfo.ID);
                        }
                        else
                        {
                            var msg = Message.Deserialize(_contractHelper.GetSerializer(clientInfo.NegotiatedAPI), bytes);
                            TraceMessage?.Invoke(msg);
                            if (msg != null)
                            {
                                // Cancels a running cancelable call; the service lookup only
                                // checks that the contract is registered, and nothing is queued or
                                // replied.
                                if (msg.Type == MessageType.CancelInvoke)
                                {
                                    if (_services.TryGetValue(msg.Contract, out var service) && _serviceCancellations.TryGetValue(msg.GetCancellationTokenId(), out var cancelSource))
                                    {
                                        cancelSource.Cancel();
                                    }
                                }
                                else if (!_services.TryGetValue(msg.Contract, out var service))
                                {
                                    // Unknown contract: the sender gets a ServiceNotFoundException
                                    // reply, except for event unsubscribes, which get no reply.
                                    if(msg.Type != MessageType.EventUnscubscribe)
                                    {
                                        Message reply = Message.CreateResponse(msg, null);
                                        reply.Error = new RemoteError(new ServiceNotFoundException(msg));
                                        SendMessageAsync(clientInfo.ID, reply);
                                    }
                                }
                                else if (msg.Error != null && msg.Type != MessageType.Response)
                                {
                                    // A non-response message that already carries an error is
                                    // returned to the sender as a response with that error instead
                                    // of being serviced.
                                    Message reply = Message.CreateResponse(msg, msg.Error);
                                    SendMessageAsync(clientInfo.ID, reply);
                                }
                                else
                                {
                                    CancellationTokenSource cts = null;
                                    // The token source is registered before queuing, so a
                                    // CancelInvoke arriving while the call still waits in the
                                    // queue can already find it.
                                    if (service.IsCancelable(msg))
                                    {
                                        cts = new CancellationTokenSource();
                                        _serviceCancellations.TryAdd(msg.GetCancellationTokenId(), cts);
                                    }
                                    // The queue is unbounded, so posting never waits; the
                                    // dispatcher's semaphore limits execution, not queue length.
                                    _serviceMessageQueue.Post((clientInfo, service, msg, cts));
                                }

                                // Raised for every deserialized message, including cancels, errors
                                // and unknown contracts, after it has been handled.
                                if (!_cancelToken.IsCancellationRequested)
                                    MessageReceivedEvent?.Invoke(clientInfo, msg);
                            }
                        }
                    }
                    else if (directive == TransportDirective.Handshake)
                    {
                        // Handshake payloads are decoded directly, not through a negotiated
                        // serializer; a client may handshake again and each accepted one
                        // overwrites NegotiatedAPI.
                        var handshake = HandshakeRequest.Deserialize(bytes);

                        if (handshake != null)
                        {
                            DoHandshakeResponse(clientInfo, handshake);
                        }
                    }
                }
                catch (IOException)
                {
                    // A read failure on the socket is treated as a normal disconnect and not
                    // reported.
                    break;
                }
                catch (Exception ex)
                {
                    if (!_cancelToken.IsCancellationRequested)
                    {
                        ContextExceptionEvent?.Invoke(this, ex);
                    }
                    break;
                }
            }

            // Reached on every way out of the read loop, so the client is deregistered and its
            // stream closed.
            RemoveClient(clientInfo);
        }

        /// <summary>
        /// Reads exactly size bytes or returns null if the stream ends. Up to 81920 bytes are read
        /// into one array; larger payloads are read in chunks into a MemoryStream, e.g. 200000
        /// bytes are read as 81920, 81920 and 36160.
        /// </summary>
        private static async Task<byte[]> ReadMessageBytesAsync(NetworkStream stream, int size)
        {
            const int chunkSize = 81920;
            if (size <= chunkSize)
            {
                var small = new byte[size];
                return await TransportHelper.ReadBytesAsync(stream, small, size).ConfigureAwait(false) == -1 ? null : small;
            }
            using (var buffer = new MemoryStream())
            {
                var chunk = new byte[chunkSize];
                var remaining = size;
                while (remaining > 0)
                {
                    var count = Math.Min(remaining, chunkSize);
                    if (await TransportHelper.ReadBytesAsync(stream, chunk, count).ConfigureAwait(false) == -1)
                    {
                        return null;
                    }
                    buffer.Write(chunk, 0, count);
                    remaining -= count;
                }
                return buffer.ToArray();
            }
        }

        void FireSocketEvent(SocketEventType type, string message, int bytes, int outboxItems = 0)
        {
            if (SocketEventOccured != null)
                SocketEventOccured(type, message, bytes, outboxItems);
        }

        [System.Diagnostics.DebuggerStepThrough]
        void SendServerOutboxItem(ServerOutBoxItem item)
        {

        }
        void RemoveAllClients()
        {
            // Repeats until empty because a client accepted while a snapshot is being walked is
            // not in that snapshot.
            while (_clients.Count > 0)
            {
                // a client's reader may remove it at the same moment, so walk a snapshot
                foreach (var client in _clients.Values)
                    RemoveClient(client);
            }
        }

        void RemoveClient(BasicClientInfo client)
        {

            // Closing the stream makes that client's pending read fail and ends its reader; that
            // reader's own RemoveClient call then finds nothing left to remove. Errors from an
            // already closed stream are ignored.
            try
            {
                client.Stream.Dispose();
            }
            catch { }
            // The event fires only for the call that actually removed the entry, so concurrent or
            // repeated removal raises it once, and never after cancellation.
            if (_clients.TryRemove(client.ID, out var removedClient) && ClientDisconnectedEvent != null && !_cancelToken.IsCancellationRequested)
                ClientDisconnectedEvent(client);
            if (_clientSendServicers.TryRemove(client.ID, out var servicer))
            {
                servicer.Stop();
            }
        }

        /// <summary>
        /// Send handshake response with server APIInfo
        /// </summary>
        void DoHandshakeResponse(ClientInfo client, HandshakeRequest handshake)
        {
            // NegotiateHandshake returns NegotiatedAPI 0 with an Error text when the versions
            // don't overlap.
            var response = NegotiateHandshake(handshake);
            response.AppVersion = _appVersion;
            // On failure the client keeps its previous NegotiatedAPI, so a client that never
            // negotiated stays at 0 and its messages keep triggering InitHandshake.
            if (response.NegotiatedAPI > 0)
            {
                client.NegotiatedAPI = response.NegotiatedAPI;
                response.ClientID = client.ID;
            }
            // A copy, so the response is not affected by later singleton registrations.
            response.ServiceSingletons = new Dictionary<string, string>(_serviceSingletons);
            if(SocketEventOccured != null)
            {
                var message = "Handshake: ";
                if (response.NegotiatedAPI > 0)
                    message += "Negoiated version " + response.NegotiatedAPI.ToString();
                else
                    message += response.Error;
                FireSocketEvent(SocketEventType.General, message, 0);
            }
            // Subscribers can alter the response before it is serialized.
            BeforeSendHandshakeResponse?.Invoke(response);
            SendMessageAsync(client.ID, response.Serialize(), TransportDirective.Handshake);
            // Raised after every handshake reply, including one whose negotiation failed.
            if (ClientConnectedEvent != null && !_cancelToken.IsCancellationRequested)
                ClientConnectedEvent(client);
        }

        void InitHandshake(int clientID)
        {
            if(SocketEventOccured != null)
                SocketEventOccured(SocketEventType.General, "Init Handshake", 0, 0);
            // A handshake-directive frame with no payload, sent in reply to a message from a
            // client that has not negotiated.
            SendMessageAsync(clientID, null, TransportDirective.Handshake);
        }

        BasicClientInfo GetClientInfo(int clientID)
        {
            BasicClientInfo client = null;
            _clients.TryGetValue(clientID, out client);
            return client;
        }

        /// <summary>
        /// Serializes with the serializer chosen by the client's NegotiatedAPI; an unknown client
        /// ID makes this do nothing.
        /// </summary>
        public void SendMessageAsync(int clientID, Message message)
        {
            var client = GetClientInfo(clientID);
            if (client != null)
            {
                var serializer = _contractHelper.GetSerializer(client.NegotiatedAPI);
                SendMessageAsync(clientID, message.Serialize(serializer), TransportDirective.Message);
                FireSocketEvent(SocketEventType.SendingMessage, message.FunctionName, 0);
            }

        }
        void SendMessageAsync(int clientID, byte[] bytes, TransportDirective directive)
        {
            var client = GetClientInfo(clientID);
            if (client == null)
                return;
            // Created on the first send to a client and handed the event callbacks and
            // RemoveClient.
            var servicer = _clientSendServicers.GetOrAdd(clientID, (newClientId) => new ClientSendServicer(newClientId, FireSocketEvent, ContextExceptionEvent, RemoveClient));
            var outboxItem = new ServerOutBoxItem(client, bytes, directive);
            servicer.Enqueue(outboxItem);
        }

        public ClientInfo FirstClient
        {
            get
            {
                // ConcurrentDictionary has no defined order, so this is some connected client, not
                // necessarily the earliest.
                if (_clients.Count > 0)
                    return _clients.FirstOrDefault().Value;
                return null;
            }
        }

        public int ClientCount { get { return _clients.Count; } }

        /// <summary>
        /// True from Start until Shutdown clears the listener; StopListeningForClients stops it but
        /// leaves this true.
        /// </summary>
        public bool IsOpen { get { return tcpListener != null; } }


        ///<Summary>Stop server and close connections to all clients</Summary>
        public void Shutdown()
        {
            // Cancelling first ends both loops and suppresses the connect and disconnect events
            // before clients are removed.
            _cancelToken.Cancel();
            // Later posts from readers are refused once the queue is completed.
            _serviceMessageQueue.Complete();
            if (tcpListener != null)
            {
                tcpListener.Stop();
                tcpListener = null;
            }
            RemoveAllClients();
        }

        public void Dispose()
        {
            Shutdown();
        }
        ///<Summary>Remove a registered Contract so the contract is no longer serviced</Summary>
        public void UnregisterRemotable(RemotableService service)
        {
            // The singleton name mapping pointing at this contract is left in place.
            _services.TryRemove(service.ContractID, out var removedService);
        }

        ///<Summary>Add a service to be serviced</Summary>
        public void RegisterRemotable(RemotableService service)
        {
            // TryAdd keeps the first service registered for a ContractID; a later one with the
            // same ID is ignored.
            _services.TryAdd(service.ContractID, service);
        }

        public void RegisterAsServiceSingleton(string serviceName, RemotableService service)
        {
            // The first mapping for a name wins; a later call with the same name is ignored.
            _serviceSingletons.TryAdd(serviceName, service.ContractID);
        }

        public void StopListeningForClients()
        {
            // Cancels the shared token, so besides refusing new connections it ends the dispatcher
            // loop and suppresses client events; existing connections stay open.
            _cancelToken.Cancel();
            tcpListener?.Stop();
        }

        public IReadOnlyDictionary<string, string> GetServiceSingletons()
        {

            // Returns a copy, so callers neither see nor cause later changes.
            return new Dictionary<string, string>(_serviceSingletons);


        }
        #endregion
        #endregion


    }


    internal partial class ClientSendServicer
    {
        private readonly int _clientId;
        private readonly Action<SocketEventType, string, int, int> _fireSocketEvent;
        private readonly EventHandler<Exception> _contextException;
        private readonly Action<BasicClientInfo> _removeClient;
        private readonly CancellationTokenSource _cancellationToken;
        /// <summary>
        /// Unbounded queue of frames for this one client; Enqueue posts to it, and once Stop
        /// completes it later posts are dropped.
        /// </summary>
        BufferBlock<ServerOutBoxItem> _outbox = new BufferBlock<ServerOutBoxItem>();

        internal ClientSendServicer(int clientId, Action<SocketEventType, string, int, int> fireSocketEvent, EventHandler<Exception> contextException, Action<BasicClientInfo> removeClient)
        {
            this._clientId = clientId;
            this._fireSocketEvent = fireSocketEvent;
            this._contextException = contextException;
            this._removeClient = removeClient;
            _cancellationToken = new CancellationTokenSource();
            
#pragma warning disable CS4014
            // Servicer starts as soon as the object is built and is not awaited.
            Task.Run(Servicer);
#pragma warning restore CS4014        
        }

        internal void Enqueue(ServerOutBoxItem item)
        {
            _outbox.Post(item);
        }

        internal void Stop()
        {
            // Cancel must come before Dispose because a disposed source cannot be cancelled; the
            // outbox is completed last.
            _cancellationToken.Cancel();
            _cancellationToken.Dispose();
            _outbox.Complete();
        }
    }


}
