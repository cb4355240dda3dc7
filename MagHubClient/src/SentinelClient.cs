/*
 * Keeps a sentinel's socket connection to the hub open, reconnecting after failures, and hands
 * inbound messages to subscribers. StartConnectionMaintainer runs a loop that builds one
 * SentinelConnection per attempt, feeds its messages into a shared BufferBlock inbox, and then
 * waits until that connection closes or the client shuts down. A background task started in the
 * constructor drains the inbox one message at a time. It offers each message to pending
 * WaitForResponse callers first and then to the event handlers. Outbound sends go through the
 * current connection and are dropped when none is established. Close cancels the shared shutdown
 * token, which ends both loops.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using MagHubShared;
using MagHubShared.ClientConnection;
using MagHubShared.Data_Transfer_Objects;
using MagHubShared.Messaging.Messages.HubMessages;
using MagHubShared.Messaging.Messages.MagnetoMessages;
using MagHubShared.Messaging.Messages.SentinelMessages;
using MagHubShared.SessionSyncState;

namespace MagHubClient
{
    public class SentinelClient : ClientBase
    {
        #region Properties

        public readonly string SentinelUniqueID;
        public long SentinelID { get; private set; }
        private readonly string SentinelKey;
        private SentinelConnection _sentinelConnection;
        private readonly string _machineID;
        private readonly string _versionString;
        private readonly int _platform;
        private readonly Func<IClientInfo> _clientDetailsGetter;
        /// <summary>
        /// Null means no heartbeat is negotiated with the hub and the reader timeout is left as the
        /// connection sets it.
        /// </summary>
        private readonly TimeSpan? _heartbeatInterval;
        /// <summary>
        /// False before the first connection and whenever the maintainer has cleared the connection
        /// between attempts.
        /// </summary>
        public bool IsConnected => _sentinelConnection?.IsConnected ?? false;

        /// <summary>
        /// triggered when the connection ends (terminally). triggers before
        /// the connection is torn down
        /// </summary>
        public event Action Closed;

        /// <summary>
        /// Every received message is passed to these handlers. If none of them
        /// returns true and nothing else handled the message, it is reported as unhandled
        /// </summary>
        public event AsyncMessageReceivedHandler MessageReceivedAsync;

        public event Action<Exception, bool> ContextException;
        public event Func<CloseMessage, Task> SentinelSessionClosedAsync;
        public event Func<SentinelSessionSyncState[], Task> SyncStatesUpdatedAsync;
        public event Action<StreamConnectionResult> ConnectionRejected;

        /// <summary>
        /// Occurs when the socket connection is established AND the sentinel 
        /// onboarding phase has been completed (meaning the sentinel is ready
        /// to accept messages from the portal) this is an async event and will 
        /// block establishment of a connection until all events have completed
        /// </summary>
        public event Func<Task> ConnectionEstablishedAsync;

        /// <summary>
        /// occurs after the underlying connection state has been changed.
        /// </summary>
        public event Action<MagHubClientConnectionState> ConnectionStateChanged;

        /// <summary>
        /// The connection state of the sentinel client, which will be updated
        /// state changes are made. Getting this value does not trigger the
        /// connection maintainer.
        /// </summary>
        private MagHubClientConnectionState _connectionState { get; set; }
        public MagHubClientConnectionState ConnectionState
        {
            get
            {
                return _connectionState;
            }
            set
            {
                // The event is raised only on a real change, synchronously on the setting thread,
                // which is usually the maintainer task.
                if (_connectionState != value)
                {
                    _connectionState = value;
                    this.ConnectionStateChanged?.Invoke(value);
                }
            }
        }

        /// <summary>
        /// the error message of the last connection attempt.
        /// unlike connection state this is never reset, so
        /// it will hang around even when not connected.
        /// </summary>
        public string LastConnectionErrorMessage { get; private set; }

        #endregion

        #region Private members

        /// <summary>
        /// Written by each connection through ConsumeInbox and read only by ProcessMessagesAsync;
        /// it outlives individual connections and is completed only by Close.
        /// </summary>
        private readonly BufferBlock<object> _messageInbox = new BufferBlock<object>();
        /// <summary>
        /// Guarded by locking the list itself; entries are matched by SessionUniqueID on update and
        /// by SessionID on lookup.
        /// </summary>
        private readonly System.Collections.Generic.List<SentinelSessionSyncState> _sessionSyncStates = new System.Collections.Generic.List<SentinelSessionSyncState>();
        /// <summary>
        /// Cancelled by Close or by a rejection saying the hub is shutting down or going on hold;
        /// once cancelled, neither loop restarts.
        /// </summary>
        private readonly CancellationTokenSource _sentinelClientShuttingDownToken = new CancellationTokenSource();
        /// <summary>
        /// Starts five minutes in the past so the very first connection error passes the throttle
        /// in ConnectionMaintainer and is reported at once.
        /// </summary>
        private DateTimeOffset _lastConnectionErrorLogged = DateTimeOffset.UtcNow - TimeSpan.FromMinutes(5);
        private BufferBlockInjector _bufferBlockInjector = new BufferBlockInjector();
        private Task _connectionMaintainerTask;
        /// <summary>
        /// Replaced on every connection attempt and cancelled and disposed in that attempt's
        /// finally block.
        /// </summary>
        private CancellationTokenSource _connectionCancellationToken;
        #endregion

        #region Constructor

        public SentinelClient(MagHubConfigUrl magHubConfigUrl,
                                string machineID,
                                string version,  // form major.minor.build.release (2.0.1.0)
                                int platform,
                                Func<IClientInfo> clientDetailsGetter = null,
                                HttpClient httpClient = null,
                                TimeSpan? heartbeatInterval = null) : base(magHubConfigUrl, httpClient)
        {
            this._clientDetailsGetter = clientDetailsGetter;
            this._heartbeatInterval = heartbeatInterval;
            _machineID = machineID;
            _versionString = version;
            _platform = platform;
            SentinelUniqueID = magHubConfigUrl.UniqueID;
            SentinelKey = magHubConfigUrl.SecurityKey;

            // The inbox reader starts here rather than in StartConnectionMaintainer, so it runs
            // for the client's whole life and simply idles while no connection feeds the inbox.
            Task.Run(ProcessMessagesAsync);
        }

        #endregion

        #region Methods

        #region Connection

        private async Task ProcessMessagesAsync()
        {
            // OutputAvailableAsync returns false only after Close completes the inbox and it is
            // empty, so this loop ends at shutdown and never between connections.
            while (await _messageInbox.OutputAvailableAsync())
            {
                try
                {
                    object message = await _messageInbox.ReceiveAsync();
                    // The injector sees each message before any event handler, so a
                    // WaitForResponse caller is released even if subscribers also handle the
                    // message.
                    var messageHandled = _bufferBlockInjector.ReleaseAwaitersAndPossiblyHandle(message);

                    if (message is CloseMessage closeMessage && SentinelSessionClosedAsync != null)
                    {
                        await SentinelSessionClosedAsync(closeMessage);
                        messageHandled = true;
                    }

                    if (MessageReceivedAsync != null)
                    {
                        // Each subscriber is invoked on its own so that one throwing handler is
                        // reported without skipping the others. Every subscriber runs even after
                        // an earlier one returns true. Because each is awaited, the next message
                        // waits until all handlers finish.
                        Delegate[] invocationList = MessageReceivedAsync.GetInvocationList();
                        foreach (Delegate subscriber in invocationList)
                        {
                            try
                            {
                                Task<bool> awaiter = ((AsyncMessageReceivedHandler)subscriber)?.Invoke(message);
                                if (awaiter != null)
                                {
                                    messageHandled |= await awaiter; //if any of them return true, dataflow is OK
                                }
                            }
                            catch (Exception ex)
                            {
                                HandleContextException(ex);
                            }
                        }
                    }

                    if (!messageHandled)
                    {
                        HandleContextException(new Exception($"Sentinel message of type: {message.GetType()} was not handled"));
                    }
                }
                catch(Exception ex)
                {
                    HandleContextException(ex);
                }
            }
        }

        public void StartConnectionMaintainer()
        {
            // Guard against a second maintainer; the continuation below clears the field before
            // restarting, so only a finished task allows a new one.
            if (_connectionMaintainerTask != null) return;

            _connectionMaintainerTask = Task.Run(ConnectionMaintainer);
            // The maintainer loop only exits on shutdown, so finishing while the token is still
            // uncancelled means it faulted or stopped early. In that case it is restarted and the
            // cause is reported.
            _connectionMaintainerTask.ContinueWith(t =>
            {
                if (!this._sentinelClientShuttingDownToken.IsCancellationRequested)
                {
                    _connectionMaintainerTask = null;
                    StartConnectionMaintainer();
                    if (t.Status == TaskStatus.Faulted)
                    {
                        this.HandleContextException(new Exception("Sentinel connection maintainer throw exception", t.Exception?.InnerException));
                    }
                    else
                    {
                        this.HandleContextException(new Exception("Sentinel connection maintainer ended unexpectedly"));
                    }
                }
            });
        }

        //Loop which attempts to keep an open connection with the hub
        private async Task ConnectionMaintainer()
        {
            // The first attempt waits only 50 ms; every later attempt, whether after a failure or
            // a closed connection, waits 2.5 seconds.
            TimeSpan nextConnectionDelay = TimeSpan.FromMilliseconds(50);

            //Manage connection with Setup
            while (!_sentinelClientShuttingDownToken.IsCancellationRequested)
            {
                //This CancellationTokenSource links the servers shutting down (_sentinelClientShuttingDownToken.Token) with the lifetime of a single connection attempt (_connectionCancellationToken.Token)
                _connectionCancellationToken = CancellationTokenSource.CreateLinkedTokenSource(
                                                        _sentinelClientShuttingDownToken.Token);
                // Completed either by the connection's Closed event or by shutdown through the
                // registration below. Awaiting it therefore returns in both cases.
                var connectionClosedTcs = new TaskCompletionSource<object>();
                using CancellationTokenRegistration shutdownRegistration = _sentinelClientShuttingDownToken.Token.Register(()=> connectionClosedTcs.TrySetResult(null));
                
                try
                {
                    //Clean up old connection
                    _sentinelConnection = null;
                    // The delay runs inside the try, so the finally block still resets state and
                    // drains the inbox when a `continue` skips to the next attempt.
                    await Task.Delay(nextConnectionDelay);
                    nextConnectionDelay = TimeSpan.FromSeconds(2.5);

                    //Try to connect
                    try
                    {
                        ConnectionState = MagHubClientConnectionState.AttemptingConnection;

                        // The connection gets the client-wide shutdown token, not the per-attempt
                        // linked token, so it is cancelled only by shutdown.
                        SentinelConnection connection = new SentinelConnection(SentinelUniqueID,
                                                                               SentinelKey,
                                                                               _machineID,
                                                                               this._versionString,
                                                                               this._platform,
                                                                               this._sentinelClientShuttingDownToken.Token);
                        connection.ContextException += Connection_ContextException;
                        connection.Closed += (s) => connectionClosedTcs.TrySetResult(null);
                        try
                        {
                            var sentinelSetupResponse = await connection.Connect(this.HubEndPoint, WebSocketFactory);
                            // A zero ID is only logged as "not found"; the connection still
                            // proceeds to be established below.
                            SentinelID = sentinelSetupResponse.SentinelID;
                            if (SentinelID == 0)
                            {
                                Console.WriteLine($"Connected to {HubEndPoint}. Sentinel not found (didn't return sentinel ID)");
                            }
                            else
                            {
                                Console.WriteLine($"Connected to {HubEndPoint} and confirmed as SentinelID {SentinelID}");
                            }
                        }
                        catch (ClientRejectedException ex) when (!_sentinelClientShuttingDownToken.IsCancellationRequested)
                        {
                            // These two reasons stop reconnecting for good: cancelling the
                            // shutdown token ends the while loop. The maintainer task then
                            // completes with the token cancelled, so its continuation does not
                            // restart it.
                            if (ex.Reason == StreamConnectionResult.MagHubIsShuttingDown || ex.Reason == StreamConnectionResult.GoingOnHold)
                            {
                                _sentinelClientShuttingDownToken.Cancel();
                            }
                            this.LastConnectionErrorMessage = ex.Message;
                            this.ConnectionRejected?.Invoke(ex.Reason);
                            continue;

                        }
                        catch (Exception ex) when (!_sentinelClientShuttingDownToken.IsCancellationRequested)
                        {
                            // Moves the base class off the endpoint that just failed before the
                            // next attempt.
                            FailHubCurrentEndpoint();

                            bool messageChanged = (this.LastConnectionErrorMessage != ex.Message);
                            this.LastConnectionErrorMessage = ex.Message;
                            // Throttles repeated identical errors. At one attempt every 2.5
                            // seconds, a failure that keeps the same message is reported about
                            // once per 120 attempts (five minutes). A new message is reported
                            // immediately.
                            if ((DateTimeOffset.UtcNow - _lastConnectionErrorLogged) > TimeSpan.FromMinutes(5) || messageChanged)
                            {
                                this.ContextException?.Invoke(ex, true);
                                _lastConnectionErrorLogged = DateTimeOffset.UtcNow;
                            }
                            continue;
                        }

                        // Inbound forwarding starts before the connection is stored and the state
                        // set. ConnectionStateChanged subscribers then see IsConnected true and
                        // can send.
                        connection.ConsumeInbox(_messageInbox);
                        this._sentinelConnection = connection;

                        ConnectionState = MagHubClientConnectionState.ConnectionEstablished;

                        if (_heartbeatInterval != null)
                        {
                            // The reader tolerates a quarter more than the heartbeat period before
                            // timing out; for example, a 20-second interval gives a 25-second
                            // timeout.
                            connection.MessageReaderWriter.Timeout = TimeSpan.FromMilliseconds(_heartbeatInterval.Value.TotalMilliseconds * 1.25);
                            connection.SendMessage(new SetHeartbeatIntervalMessage() { Interval = _heartbeatInterval.Value });
                        }
                    }
                    catch (Exception ex)
                    {
                        ContextException?.Invoke(ex, true);
                        // an established connection is closed before the next one is made
                        _sentinelConnection?.Close();
                        continue;
                    }
                    //Indicate completion of ConnectionEstablished only after all handlers complete
                    if (ConnectionEstablishedAsync != null)
                        await ConnectionEstablishedAsync();
                    await connectionClosedTcs.Task;
                }
                catch (Exception ex)
                {
                    if (!_sentinelClientShuttingDownToken.IsCancellationRequested)
                    {
                        HandleContextException(ex, true);
                    }
                }
                finally
                {
                    // Cancelling here ends anything tied to GetConnectionCancellationTokenSource
                    // for the connection that just ended.
                    if (!_connectionCancellationToken.IsCancellationRequested)
                    {
                        _connectionCancellationToken.Cancel();
                    }
                    _connectionCancellationToken.Dispose();
                    ConnectionState = MagHubClientConnectionState.NotConnected;
                    // Discards messages still queued from the ended connection so the next one
                    // does not start by processing them.
                    _messageInbox.TryReceiveAll(out var _);
                }
            }
        }

        public void SendClientDetails()
        {
            // Requires a clientDetailsGetter to have been passed to the constructor. ClientDetails
            // is filled only when the returned object is a SentinelInfo. The send task is not
            // awaited.
            IClientInfo details = _clientDetailsGetter();
            this.SendOutboundMessage(new ClientDetailsMessage()
            {
                Timestamp = DateTime.UtcNow,
                UniqueID = this.SentinelUniqueID,
                Platform = (ClientPlatform)details.Platform,
                ServiceRunning = details.ServiceRunning,
                Version = details.Version,
                MachineID = details.MachineID,
                MachineName = details.MachineName,
                ClientDetails = (details as SentinelInfo)?.ClientDetails
            });
        }

        public void SendSentinelNetworkInterfaceData(string requestId = null)
        {
            if (string.IsNullOrEmpty(requestId))
            {
                requestId = Guid.NewGuid().ToString();
            }
            // Interface enumeration sits outside the try, so its exceptions propagate before
            // anything is sent.
            SentinelNetworkInterfaceData[] networkInterfaces = SentinelNetworkInterfaceHelper.GetNetworkInterfaces();
            Exception exception = null;
            try
            {
                // Marks the interface the OS would route through to reach the hub host. If no
                // match is found, every entry stays unmarked.
                string nicIdConnectedToCloud = SentinelNetworkInterfaceHelper.GetIdForInterfaceUsedForTarget(this.HubEndPoint.Host);
                if (!string.IsNullOrEmpty(nicIdConnectedToCloud))
                {
                    SentinelNetworkInterfaceData connectedNic = networkInterfaces.FirstOrDefault(nic => nic.Id == nicIdConnectedToCloud);
                    if (connectedNic != null)
                    {
                        connectedNic.ConnectedWith = true;
                    }
                }
            }
            catch (Exception ex)
            {
                exception = new AggregateException("Error getting NIC for current maghub connection", ex);
            }
            // The data is sent even when the lookup failed; the failure is thrown only afterwards,
            // so the hub still gets a reply for its request ID.
            SendOutboundMessage(new SentinelNetworkInterfaceDataResult()
            {
                NicData = networkInterfaces,
                RequestId = requestId
            });
            if (exception != null)
            {
                throw exception;
            }
        }

        public async Task UpdateMatchingSyncStateListAsync(SentinelSessionSyncState[] syncStates)
        {
            // Each incoming state replaces any stored one with the same SessionUniqueID. A clone
            // is stored so later changes to the caller's objects do not alter the list.
            lock (this._sessionSyncStates)
            {
                foreach (SentinelSessionSyncState state in syncStates)
                {
                    this._sessionSyncStates.RemoveAll(st => st.SessionUniqueID == state.SessionUniqueID);
                    this._sessionSyncStates.Add(state.Clone());
                }
            }
            // The event is raised outside the lock, since awaiting inside a lock block is not
            // allowed. Handlers receive the caller's original array, not the stored clones.
            if (SyncStatesUpdatedAsync != null)
            {
                await SyncStatesUpdatedAsync(syncStates);
            }
        }

        public void AddSessionSyncState(SentinelSessionSyncState syncState)
        {
            lock (_sessionSyncStates)
            {
                // Unlike UpdateMatchingSyncStateListAsync, this neither replaces an existing entry
                // nor clones; with duplicates, GetSyncStateForSession returns the first one added.
                this._sessionSyncStates.Add(syncState);
            }
        }

        public SentinelSessionSyncState GetSyncStateForSession(long sessionID)
        {
            lock (this._sessionSyncStates)
            {
                // Returns the stored instance itself, so changes by the caller affect the shared
                // list.
                SentinelSessionSyncState result = this._sessionSyncStates.FirstOrDefault(s => s.SessionID == sessionID);
                if (result == null)
                {
                    ArgumentException ex = new ArgumentException($"Sentinel client could not find session sync state for session {sessionID}");
                    ex.Data.Add("SessionID", sessionID);
                    this.AddExtendedExceptionData(ex);
                    throw ex;
                }
                return result;
            }
        }

        private void Connection_ContextException(Exception ex)
        {
            // Errors raised while the client is shutting down are dropped rather than reported.
            if (!_sentinelClientShuttingDownToken.IsCancellationRequested)
            {
                HandleContextException(ex, true);
            }
        }

        public Task<TMsgType> WaitForResponse<TMsgType>(Func<TMsgType, bool> expectedMsgPredicate = null, bool PeekOnly = false, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Matching happens when ProcessMessagesAsync passes each inbound message to the
            // injector.
            return _bufferBlockInjector.WaitForResponse(expectedMsgPredicate, PeekOnly, cancellationToken);
        }

        /// <summary>
        /// Sends a message without waiting for it to be sent
        /// </summary>
        /// <param name="msg">message to send</param>
        public void PostOutboundMessage(object msg)
        {
            if (IsConnected)
            {
                // When disconnected the message is silently dropped, with no log and no error.
                _sentinelConnection?.SendMessage(msg);
            }
        }

        /// <summary>
        /// Sends a message, returning a task that can be awaited
        /// </summary>
        /// <param name="msg">message to send</param>
        public Task SendOutboundMessage(object msg)
        {
            if (IsConnected)
            {
                // The null check covers the connection being cleared by the maintainer between the
                // IsConnected check and this call. The result is then an already completed task.
                return _sentinelConnection?.SendMessageAsync(msg) ?? Task.FromResult(false);
            }
            else
            {
                Console.WriteLine($"tried to send sentinel message {msg} while socket disconnected");
                return Task.FromResult(false);
            }
        }

        private void AddExtendedExceptionData(Exception exception)
        {
            // The indexer overwrites existing keys, so calling this twice on one exception does
            // not throw.
            exception.Data["SentinelUniqueID"] = SentinelUniqueID;
            exception.Data["MachineID"] = _machineID;
        }

        private void HandleContextException(Exception ex, bool silent = true)
        {
            AddExtendedExceptionData(ex);
            ContextException?.Invoke(ex, silent);
        }

        public void SendSidekickTargetLookupResult(SidekickTargetLookupResultMessage msg)
        {
            PostOutboundMessage(msg);
        }

        public void Close()
        {
            // The token check makes Close run only once; cancelling first ends the maintainer loop
            // and completes its close wait through the registration.
            if (!_sentinelClientShuttingDownToken.IsCancellationRequested)
            {
                _sentinelClientShuttingDownToken.Cancel();
                try
                {
                    this.Closed?.Invoke();
                }
                catch(Exception ex)
                {
                    HandleContextException(ex, true);
                }
                _sentinelConnection?.Close();
                // Completing the inbox lets ProcessMessagesAsync exit once any queued messages are
                // consumed.
                this._messageInbox.Complete();
            }
        }

        public CancellationToken GetConnectionCancellationTokenSource()
        {
            // Returns the token of the current or most recent attempt; it is null until the
            // maintainer's first iteration creates a source.
            return _connectionCancellationToken.Token;
        }

        public void SendAutoUpdateProgress(string content)
        {
            // Fire-and-forget through PostOutboundMessage, so progress is lost while disconnected.
            this.PostOutboundMessage(new AutoUpdateProgressMessage()
            {
                ProgressMessage = content
            });
        }

        #endregion

        #endregion
    }
}
