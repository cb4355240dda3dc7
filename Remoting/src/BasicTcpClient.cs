/*
 * A TCP client transport that frames every packet with a 5-byte header (one TransportDirective
 * byte, then the body length as a 4-byte Int32 from BitConverter) and moves traffic through queues
 * so that each direction is handled in order. Connect opens the socket, starts the ReadMessages
 * reader, queues a handshake and waits up to 30 seconds for the server's HandshakeResponse, which
 * sets NegotiatedAPI and the singleton service map. Outgoing messages are serialized on the
 * caller's thread and written by MessageSender; incoming frames go from ReadMessages into _inbox,
 * where MessageProcessor deserializes them and routes each one by contract to Remotable objects
 * held through weak references. One shared CancellationTokenSource, together with the _isConnected
 * and _wasDisconnected flags, decides when the worker loops stop and whether errors are reported.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Remoting
{
    /// <summary>
    /// TCP Client
    /// Processes inbound/outbound messages on a message queue/worker thread to ensure messages are processed in order.
    /// Manages invoking the event handlers. Event handlers should operate and return asynchronously
    /// </summary>
    public class BasicTcpClient : IClientTransport, IDisposable
    {
        /// <summary>
        /// Raised for each outgoing message just before it is serialized, and for each incoming
        /// message after it is deserialized, on whichever thread is doing that work.
        /// </summary>
        public event Action<Message> TraceMessage;

        public bool IsConnected
        {
            get
            {
                // Reading this property has a side effect: if the flag says connected but the
                // socket reports otherwise, it runs a forceful Disconnect, which raises
                // ConnectionChangedEvent, and then returns false.
                if(_isConnected)
                    if (_client?.Connected == false)
                        Disconnect(true);
                return _isConnected;
            }
        }


        private bool _isConnected;


        /// <summary>
        /// Stays 0 until a handshake succeeds; both directions look up their serializer with this
        /// value.
        /// </summary>
        public int NegotiatedAPI { get; private set; }

        public HandshakeResponse HandshakeResponse { get; private set; }

        /// <summary>
        /// Filled only from a successful HandshakeResponse and maps service names to IDs.
        /// </summary>
        private Dictionary<string, string> _serverSingletonsServices;

        /// <summary>
        /// Throws instead of returning null, both when no handshake has filled the map and when the
        /// name is not in it.
        /// </summary>
        public string GetSingletonServiceIDByName(string name)
        {
            if (_serverSingletonsServices == null)
                throw new Exception("Client did not complete a handshake properly and is missing the singleton service registery");
            if(_serverSingletonsServices.TryGetValue(name, out var id))
                return id;
            throw new Exception("Client does not have a registered singleton service by name of " + name);
        }

        readonly APIInfo _apiInfo;
        readonly ContractHelper _contractHelper;
        private TcpClient _client;
        /// <summary>
        /// Holds "host:port" with the host trimmed and is returned by GetAddress; it is set in
        /// Connect before the socket connects.
        /// </summary>
        string _serverHost = null;
        private NetworkStream _clientStream;


        public event EventHandler<Exception> ContextExceptionEvent;
        public event MessageReceivedHandler MessageReceivedEvent;
        public event ConnectionChangedHandler ConnectionChangedEvent;
        public event EventHandler SocketReceivedEvent;

        public string GetAddress()
        {
            return _serverHost;
        }

        /// <summary>
        /// Services keyed by contract ID and held weakly, so registering a Remotable does not keep
        /// it alive. Every access takes lock(_services), because registration and message routing
        /// run on different threads.
        /// </summary>
        private readonly Dictionary<string, List<WeakReference<Remotable>>> _services = new Dictionary<string, List<WeakReference<Remotable>>>();

        /// <summary>
        /// Each of these three queues is drained by exactly one long-running loop (MessageSender,
        /// MessageProcessor, SetupActionDispatcher), and this single consumer per queue is what
        /// keeps items in order.
        /// </summary>
        private readonly BlockingCollection<OutboxItem> _outbox = new BlockingCollection<OutboxItem>();
        private readonly BlockingCollection<InboxItem> _inbox = new BlockingCollection<InboxItem>();
        private readonly BlockingCollection<Func<Task>> _messageDispatcherQueue = new BlockingCollection<Func<Task>>();
        /// <summary>
        /// A single token for the client's whole lifetime. Dispose and a failed Connect cancel it,
        /// and because the field is readonly it is never replaced, so after either event every
        /// worker loop stops for good.
        /// </summary>
        private readonly CancellationTokenSource _cancelToken = new CancellationTokenSource();
        /// <summary>
        /// Replaced on every Connect and completed by ReadMessages when the server's handshake
        /// answer arrives.
        /// </summary>
        private TaskCompletionSource<HandshakeResponse> _handshakeTaskResult;

        public BasicTcpClient(APIInfo apiInfo)
        {
            _apiInfo = apiInfo;
            _contractHelper = ContractHelper.Helpers[ConstructType.Client];
        }

        //ignore "consequent context exceptions" caused by the connection being closed
        private void InvokeContextExceptionEvent(Exception ex)
        {
            // Errors are dropped once this instance has been disconnected at least once or has
            // been cancelled, because closing the stream makes pending reads and writes fail as
            // well.
            if(!_wasDisconnected && !_cancelToken.IsCancellationRequested)
                ContextExceptionEvent?.Invoke(this, ex);
        }


        string _host;
        int _port;
        /// <summary>
        /// Makes sure only one dispatcher loop exists; it is started by the first Connect that is
        /// not only for connection verification.
        /// </summary>
        bool _dispatcherStarted;
        /// <summary>
        /// One directive byte followed by a 4-byte Int32 body length.
        /// </summary>
        const int HEADER_SIZE = 5;

        /// <summary>
        /// Synchronously opens a new socket and stream to the stored _host and _port; MessageSender
        /// calls it when it finds no stream. It only reconnects the socket and stream; it does not
        /// start a reader or send a handshake.
        /// </summary>
        public void ResetConnection()
        {
            //if cancellation has been set, don't attempt to reconnect
            if(_wasDisconnected && _cancelToken.IsCancellationRequested)
                return;
            
            _client = new TcpClient();

            _client.NoDelay = true;
            try
            {
                _client.ConnectAsync(_host, _port).GetAwaiter().GetResult();
                _clientStream = _client.GetStream();
            }
            catch (SocketException)
            {
                // Disconnect(true) returns early unless _isConnected is set, so a failure here
                // raises no event on a client that never finished a handshake.
                Disconnect(true);
                throw;
            }
        }

        public async Task<HandshakeResponse> Connect(string host, int port, bool onlyForConnectionVerification = false)
        {
            if (IsConnected)
            {
                // A graceful disconnect of the previous connection, which also sets
                // _wasDisconnected.
                Disconnect();
            }

            // RunContinuationsAsynchronously keeps the awaiting caller's code from running inline
            // on the reader thread when ReadMessages calls SetResult.
            _handshakeTaskResult = new TaskCompletionSource<HandshakeResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
            // _host is null only before the first Connect on this instance.
            bool firstConnect = _host == null;
            _host = host;
            _port = port;
            // For example, host " srv " and port 9000 give "srv:9000".
            _serverHost = host.Trim() + ":" + port;
            // the workers of an earlier connect go on serving this one
            if (firstConnect)
            {
                // The earlier loops keep taking from the same queues until cancellation, so
                // starting them again would add competing consumers and lose ordering.
                Task.Factory.StartNew(MessageSender, TaskCreationOptions.LongRunning);
                Task.Factory.StartNew(MessageProcessor, TaskCreationOptions.LongRunning);
            }
            if(!onlyForConnectionVerification && !_dispatcherStarted)
            {
                _dispatcherStarted = true;
                Task.Factory.StartNew(SetupActionDispatcher, TaskCreationOptions.LongRunning);
            }

            _client = new TcpClient();
            try
            {
                await _client.ConnectAsync(host, port);
                _clientStream = _client.GetStream();

                // A new reader is started for each connection; it has to be running because only
                // ReadMessages completes _handshakeTaskResult.
                Task.Factory.StartNew(ReadMessages, TaskCreationOptions.LongRunning);
                SendHandshake();
                // If the delay finishes first, the thrown exception is handled by the catch below
                // just like a connection failure.
                var timeoutTask = Task.Delay(TimeSpan.FromSeconds(30));
                if (await Task.WhenAny(timeoutTask, _handshakeTaskResult.Task) == timeoutTask)
                {
                    throw new Exception("Timeout while connecting to service");
                }
                // Rethrows the server's error here when ReadMessages completed the task with
                // SetException.
                return await _handshakeTaskResult.Task;
            }
            catch (Exception)
            {
                //Cached TCP clients might have a expired/closed/invalid connection. Communicate back to calling context that
                // the connection is invalid and should be removed from cache. That's why rethrow here
                // A handshake that timed out or was refused ends the same way.
                _cancelToken.Cancel();
                Disconnect(true);
                // Disconnect only disposes the stream, and only when connected, so the socket is
                // disposed separately here.
                _client.Dispose();
                throw;
            }
        }


        /// <summary>
        /// Starts each queued action with Task.Run without awaiting it, so actions start in queue
        /// order but can overlap. Faults are reported through CheckTaskForException.
        /// </summary>
        private void SetupActionDispatcher()
        {
            try
            {
                while (!_cancelToken.IsCancellationRequested)
                {
                    var task = _messageDispatcherQueue.Take(_cancelToken.Token);
                    try
                    {
                        var backgroundTask = Task.Run(task);
                        CheckTaskForException(backgroundTask);
                    }
                    catch (Exception ex)
                    {
                        InvokeContextExceptionEvent(ex);
                    }
                }
            }
            catch (OperationCanceledException) // Cancellation requested, we want to stop the blocking collection Take() function
            { }
        }
        
        private void CheckTaskForException(Task task)
        {
            // The continuation runs only on fault and reports the first inner exception of the
            // task's AggregateException.
            task.ContinueWith(t =>
            {
                InvokeContextExceptionEvent(t.Exception?.InnerException);
            }, TaskContinuationOptions.OnlyOnFaulted);
        }
        
        /// <summary>
        /// Dispatches an action to process on an internal worker queue
        /// </summary>
        /// <param name="task"></param>
        public void DispatchAction(Func<Task> task)
        {
            // Actions that arrive after Dispose has completed adding are silently dropped.
            if (!_messageDispatcherQueue.IsAddingCompleted)
            {
                _messageDispatcherQueue.TryAdd(task);
            }
        }

        /// <summary>
        /// Reads messages on a background thread and adds them to the queue
        /// </summary>
        private void ReadMessages()
        {
            Thread.CurrentThread.Name = "Remoting/TcpClient/MessageReader";
            byte[] header = new byte[HEADER_SIZE];
            while (!_cancelToken.IsCancellationRequested)
            {
                // A result of -1 is treated as a closed connection and ends the loop with a
                // forceful disconnect.
                int numBytesRead = TransportHelper.ReadBytes(_clientStream, header, HEADER_SIZE);
                //0 byte read is a singal of disconnect, so break from the loop and disconnect
                if (numBytesRead == -1)
                {
                    Disconnect(true);
                    break;
                }

                // Checked again after the blocking read, because Dispose may have cancelled while
                // the read was waiting.
                if(_cancelToken.IsCancellationRequested)
                    return;

                TransportDirective directive = (TransportDirective)header[0];
                // Nothing in this loop catches these throws, so a framing error ends the reader
                // without raising a disconnect.
                if (directive != TransportDirective.Message && directive != TransportDirective.Handshake)
                    throw new Exception("TCP message framing exception: did not receive the expected TransportDirective.Message or TransportDirective.Handshake byte marker");
                // The body length sits in bytes 1 to 4 in machine byte order, matching
                // BitConverter.GetBytes in MessageSender; on a little-endian machine the bytes 10
                // 00 00 00 mean a 16-byte body.
                int msgSize = BitConverter.ToInt32(header, 1);
                if (msgSize < 0)
                    throw new Exception("TCP message framing exception: received a negative message size");

                byte[] messageBytes = ReadMessageBody(msgSize);

                // Raised for every frame of either directive, before the null check below.
                SocketReceivedEvent?.Invoke(this, new EventArgs());

                if (messageBytes == null)
                {
                    Disconnect(true);
                    break;
                }

                if (_cancelToken.IsCancellationRequested)
                    return;

                if (directive == TransportDirective.Message)
                {
                    // Message frames are handed to MessageProcessor, so the reader never runs
                    // handler code itself.
                    if (!_inbox.IsAddingCompleted)
                        _inbox.TryAdd(new InboxItem() { Bytes = messageBytes });
                }
                else if (directive == TransportDirective.Handshake)
                {
                    // An empty handshake body is the server asking for version information; the
                    // answer goes through the outbox like any other frame.
                    if (messageBytes.Length == 0) //this is a server request for version information
                    {
                        SendHandshake();
                    }
                    else
                    {
                        HandshakeResponse = HandshakeResponse.Deserialize(messageBytes);
                        // A NegotiatedAPI greater than 0 means the server accepted; anything else
                        // carries a refusal in Error.
                        if (HandshakeResponse.NegotiatedAPI > 0)
                        {
                            NegotiatedAPI = HandshakeResponse.NegotiatedAPI;
                            _serverSingletonsServices = HandshakeResponse.ServiceSingletons;
                            if (!_handshakeTaskResult.Task.IsCompleted) //I think it is possible to get this message from the server twice, so make sure this isn't already completed
                            {
                                // _isConnected is set only here, before the event fires and the
                                // task completes, so Connect's caller already sees IsConnected as
                                // true.
                                _isConnected = true;
                                ConnectionChangedEvent?.Invoke(this, ConnectionState.Connected);
                                _handshakeTaskResult.SetResult(HandshakeResponse);
                            }
                        }
                        else
                        {
                            if (!_handshakeTaskResult.Task.IsCompleted)
                            {
                                _handshakeTaskResult.SetException(new Exception(HandshakeResponse.Error));
                                // A refused handshake ends the reader; Connect then rethrows the
                                // error, cancels and disconnects.
                                break;
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Reads a message body of the given size, growing the buffer only as bytes arrive. Returns null on disconnect.
        /// </summary>
        private byte[] ReadMessageBody(int msgSize)
        {
            const int chunkSize = 81920;
            // Bodies up to 81920 bytes are read into one buffer. Larger ones are read in chunks,
            // so a length far bigger than what actually arrives is never allocated up front:
            // 200000 is read as 81920, 81920 and 36160.
            if (msgSize <= chunkSize)
            {
                byte[] bytes = new byte[msgSize];
                return TransportHelper.ReadBytes(_clientStream, bytes, msgSize) == -1 ? null : bytes;
            }
            using (var buffer = new MemoryStream())
            {
                byte[] chunk = new byte[chunkSize];
                int remaining = msgSize;
                while (remaining > 0)
                {
                    int count = Math.Min(remaining, chunkSize);
                    if (TransportHelper.ReadBytes(_clientStream, chunk, count) == -1)
                        return null;
                    buffer.Write(chunk, 0, count);
                    remaining -= count;
                }
                return buffer.ToArray();
            }
        }

        private void SendHandshake()
        {
            // Built from the APIInfo passed to the constructor; this path does not check
            // IsConnected, because _isConnected stays false until the server answers.
            var handshake = new HandshakeRequest()
            {
                AppVersion = _apiInfo.AppVersion,
                PeerDescription = _apiInfo.Description,
                APIVersion = _apiInfo.APIVersion,
                LowestAPIVersion = _apiInfo.LowestAPIVersion,
            };

            if(!_outbox.IsAddingCompleted)
                _outbox.TryAdd(new OutboxItem(handshake.Serialize(), TransportDirective.Handshake));
        }


        /// <summary>
        /// Marshalls messages synchronously on calling thread and queues them to be sent to the server
        /// </summary>
        /// <param name="message"></param>
        public void SendMessageAsync(Message message)
        {
            // IsConnected can itself trigger a forceful disconnect before this throw.
            if (!IsConnected)
            {
                throw new NotConnectedException("Remoting TCP Client not connected", _host, _port, message);
            }

            // The message is serialized on the calling thread with the negotiated API's
            // serializer, and only the bytes are queued.
            Serializer serializer = _contractHelper.GetSerializer(NegotiatedAPI);
            TraceMessage?.Invoke(message);
            if (!_outbox.IsAddingCompleted)
                _outbox.TryAdd(new OutboxItem(message.Serialize(serializer), TransportDirective.Message));
        }

        private void MessageProcessor()
        {
            Thread.CurrentThread.Name = "Remoting/TcpClient/InboxProcessor";
            try
            {
                while (!_cancelToken.IsCancellationRequested)
                {
                    var message = _inbox.Take(_cancelToken.Token);
                    try
                    {

                        Serializer serializer = _contractHelper.GetSerializer(NegotiatedAPI);

                        Message msg = Message.Deserialize(serializer, message.Bytes);
                        if (msg != null)
                        {
                            TraceMessage?.Invoke(msg);

                            try
                            {
                                List<Remotable> services = null;
                                lock (_services)
                                {
                                    List<WeakReference<Remotable>> weakServices;
                                    // The live targets are copied while the lock is held, so
                                    // ReceivedMessage runs outside it; weak references whose
                                    // targets were collected are skipped but not removed.
                                    if (_services.TryGetValue(msg.Contract, out weakServices))
                                    {
                                        //this determines if the underlying object was garbage collected and returns a Remotable if it's still in memory
                                        services = weakServices.Select(ws => { ws.TryGetTarget(out var target); return target; }).Where(s => s != null).ToList();
                                    }
                                }
                                if (services != null && services.Any())
                                {
                                    var dispatched = false;
                                    // InvokeFunction and InvokeEvent go to every live service of
                                    // the contract; any other type reaches only services whose
                                    // IsWaitingForMessage returns true, and if none of them match,
                                    // the throw below is reported through ContextExceptionEvent.
                                    foreach (Remotable service in services.Where(s => msg.Type == MessageType.InvokeFunction || msg.Type == MessageType.InvokeEvent || s.IsWaitingForMessage(msg)))
                                    {
                                        dispatched = true;
                                        service.ReceivedMessage(msg);
                                    }
                                    if (!dispatched)
                                    {
                                        throw new Exception($"Could not find service handler for {msg.MessageID}, message function {msg.FunctionName}, contract {msg.Contract}");
                                    }
                                }
                                else//if we couldn't find the service handler, unsubscribe
                                {
                                    // If no live service exists for the contract, an event causes
                                    // an unsubscribe to be sent to the server and any other
                                    // message is dropped; a NotConnectedException from
                                    // SendMessageAsync is caught below.
                                    if (msg.Type == MessageType.InvokeEvent)
                                    {
                                        Message unsubMsg = new Message(MessageType.EventUnscubscribe, msg.Contract, msg.FunctionName);
                                        SendMessageAsync(unsubMsg);
                                    }
                                }

                                // Skipped whenever routing threw.
                                MessageReceivedEvent?.Invoke(msg);
                            }
                            catch (Exception ex)
                            {
                                InvokeContextExceptionEvent(ex);
                            }
                        }
                        else
                        {
                            // The raw bytes are included as Base64 in the reported error.
                            InvokeContextExceptionEvent(new Exception("Null message deserialization: " + Convert.ToBase64String(message.Bytes)));
                        }
                    }
                    catch (Exception ex)
                    {
                        InvokeContextExceptionEvent(ex);
                    }
                }
            }
            catch (OperationCanceledException) // Cancellation requested, we want to stop the blocking collection Take() function
            { }
        }

        void MessageSender()
        {
            Thread.CurrentThread.Name = "Remoting/TcpClient/OutboxSender";
            try
            {
                while (!_cancelToken.IsCancellationRequested)
                {
                    var message = _outbox.Take(_cancelToken.Token);
                    try
                    {
                        //This is null when the service request cancelled but the message was already in the message queue
                        if (_clientStream != null)
                        {
                            // The same 5-byte layout that ReadMessages parses: the directive byte,
                            // then the length.
                            byte[] header = new byte[HEADER_SIZE];
                            header[0] = (byte)message.Directive;
                            BitConverter.GetBytes(message.Bytes.Length).CopyTo(header, 1);
                            // The null-conditional calls matter because Disconnect on another
                            // thread can null the stream between the check and a write.
                            _clientStream?.Write(header, 0, HEADER_SIZE);
                            _clientStream?.Write(message.Bytes, 0, message.Bytes.Length);
                            _clientStream?.Flush();
                        }
                        else if(!_wasDisconnected)
                        {
                            //reschedule the message for after we have a new network stream
                            if(!_outbox.IsAddingCompleted)
                                _outbox.TryAdd(message);
                            // The message is put back at the end of the outbox, behind anything
                            // already queued. A SocketException from ResetConnection lands in the
                            // catch below.
                            ResetConnection();
                        }
                    }
                    catch (Exception ex) when (ex.GetType() != typeof(OperationCanceledException))
                    {
                        InvokeContextExceptionEvent(ex);
                        // A write error while still connected forces a disconnect and ends this
                        // loop; Connect starts a sender only on its first call.
                        if(!_wasDisconnected) //if we have been disconnected, don't call disconnect on stream read errors
                        {
                            Disconnect(true);
                            break;
                        }
                    }
                }
            }
            catch (OperationCanceledException) // Cancellation requested, we want to stop the blocking collection Take() function
            {

            }
        }

        /// <summary>
        /// Disconnects gracefully from the remoting server
        /// </summary>
        public void Disconnect()
        {
            Disconnect(false);
        }

        bool _wasDisconnected;

        /// <summary>
        /// Does nothing unless the client is connected, so it raises ConnectionChangedEvent at most
        /// once per successful handshake.
        /// </summary>
        void Disconnect(bool wasForceful)
        {
            if (!_isConnected)
                return;
            _isConnected = false;
            _wasDisconnected = true;
            try
            {
                _clientStream?.Dispose();
                // With the stream set to null, MessageSender stops writing, and because
                // _wasDisconnected is now set it also does not reconnect, so items still in the
                // outbox are discarded.
                _clientStream = null;
            }
            catch
            {

            }
            ConnectionChangedEvent?.Invoke(this, wasForceful ? ConnectionState.ForcefullyDisconnected : ConnectionState.GracefullyDisconnected);
        }


        private bool isDisposed = false;

        /// <summary>
        /// The token is cancelled first so the loops blocked in Take leave through
        /// OperationCanceledException; completing the queues then makes later adds skip, and the
        /// graceful disconnect and socket disposal follow.
        /// </summary>
        public void Dispose()
        {
            if (isDisposed)
                return;

            isDisposed = true;

            //this causes a task cancelled exception to be thrown within MessageSender function
            _cancelToken.Cancel();


            _inbox.CompleteAdding();
            _outbox.CompleteAdding();
            _messageDispatcherQueue.CompleteAdding();
            Disconnect();
            _client?.Dispose();
        }

        public void UnregisterRemotable(Remotable service)
        {
            lock (_services)
            {
                if (_services.TryGetValue(service.ContractID, out var services))
                {
                    // Removes only the first reference whose target is this service, and drops the
                    // contract entry once its list is empty.
                    int index = services.FindIndex(wsr => { return (wsr.TryGetTarget(out Remotable s)) && s == service; });
                    if (index >= 0)
                        services.RemoveAt(index);
                    if (services.Count == 0)
                        _services.Remove(service.ContractID);
                }
            }
        }

        public void RegisterRemotable(Remotable service)
        {
            lock (_services)
            {
                if (!_services.TryGetValue(service.ContractID, out var services))
                {
                    services = new List<WeakReference<Remotable>>();
                    _services.Add(service.ContractID, services);
                }

                // Duplicates are not checked, so registering the same service twice makes it
                // receive each routed message twice, and one unregister removes only one of the
                // two.
                services.Add(new WeakReference<Remotable>(service));
            }
        }
    }
}
