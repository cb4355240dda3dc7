using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ProtoBuf;
using Seldevel.Utils;
using System.Text;
using System.Threading.Tasks.Dataflow;

namespace Remoting
{
	[Obfuscation(ApplyToMembers = true)]
	public class HandshakeRequest
	{
		public int RemotingVersion = Globals.RemotingVersion;
		public string AppVersion;
		public string PeerDescription;
		public int APIVersion;
		public int LowestAPIVersion;
		public string[] MiscInfo;

		public byte[] Serialize() {
			string req = JsonConvert.SerializeObject(this);
			return Encoding.UTF8.GetBytes(req);
		}

		public static HandshakeRequest Deserialize(byte[] bytes) {
			string json = Encoding.UTF8.GetString(bytes);
			return JsonConvert.DeserializeObject<HandshakeRequest>(json);
		}
	}

	/// <summary>
	///     For backwards compatibility purposes, we are _never_ going to change the fields. Newer
	///     server version can send us more fields, but we will never neuter fields or change
	///     their semantics. If this is really necessary we would increment the remoting
	///     protocol.
	///     In an SFS deployment, a newer version of this descriptor will be returned than the
	///     version known to the ECD. That's why we need to keep this contract consistent.
	/// </summary>
	[Obfuscation(ApplyToMembers = true)]
	public class HandshakeResponse
	{
		public int NegotiatedAPI;
		public int ClientID;
		public string PeerDescription;
		public string Error;
		public string AppVersion;
		public string[] MiscInfo;
		public Dictionary<string, string> ServiceSingletons;

		public byte[] Serialize() {
			string req = JsonConvert.SerializeObject(this);
			return Encoding.UTF8.GetBytes(req);
		}

		public static HandshakeResponse Deserialize(byte[] bytes) {
			string json = Encoding.UTF8.GetString(bytes);
			return JsonConvert.DeserializeObject<HandshakeResponse>(json);
		}
	}

	[ProtoContract]
	public class RemoteError
	{
		[ProtoMember(1)]
		public string ExceptionType;

		[ProtoMember(2)]
		public string Message;

		[ProtoMember(3)]
		public string ExceptionBundleJson;

		public RemoteError()
		{
		}

		public RemoteError(Exception e)
		{
			ExceptionBundleJson = RemotableBase.ServerExceptionFormatter.Invoke(e);
		}

		public Exception GetException() {
			Exception result = RemotableBase.ServerExceptionUnformatter?.Invoke(ExceptionBundleJson);
			if (result == null) {
				throw new Exception($"No server exception unfomatter installed. Server error: {ExceptionBundleJson}");
			}
			return result;
		}
	}

	[ProtoContract]
	public class Message
	{
		private static int NextMessageID = 1;

		// Note, you should NEVER change ProtoMember ids. Adding new ones is fine, but be prepared that when they're not available and
		// deserialize to null that the client can deal.

		[ProtoMember(2)]
		public int MessageID;

		[ProtoMember(3, IsRequired = true)]
		public MessageType Type;

		[ProtoMember(4)]
		public string Contract;

		[ProtoMember(5)]
		public string FunctionName;

		// all return values are boxed in an object[]. Unfortunately, Protobuff doesn't support this natively, so we perform the
		// serialization ourselves
		[ProtoMember(6)]
		private List<SerializedArg> SerializedArgs;

		[ProtoMember(7)]
		public RemoteError Error;

		public object[] Args;

		public string GetTraceDescription() {
			var desc = SerializedArgs == null
				? ""
				: string.Join(", ", SerializedArgs.Select(s => $"[type:{s.TypeName}, size:{s.Bytes?.Length ?? 0}]"));

			return $"MsgID: {MessageID}; Type: {Type}; Contract: {Contract}; FunctionName: {FunctionName}; Args: {desc}";
		}

		public Message(MessageType type, string contract, string functionName, params object[] args)
		{
			Type = type;
			Contract = contract;
			FunctionName = functionName;
			MessageID = Interlocked.Increment(ref NextMessageID);

			if (args != null)
			{
				Args = args;
				SerializedArgs = new List<SerializedArg>();

				foreach (object arg in args)
				{
					if (!(arg is CancellationToken))
					{
						SerializedArgs.Add(new SerializedArg(arg));
					}
				}
			}
		}

		public Message() {
			SerializedArgs = new List<SerializedArg>();
		}

		/// <summary>
		///     Whenever we receive a message from the server with a single return value
		/// </summary>
		/// <returns></returns>
		public object GetSingleResult() {
			if (Args.Length == 1) {
				return Args[0];
			}
			return null;
		}

		public T GetSingleResult<T>() {
			if (Args.Length >= 1)
			{
				return (T)Args[0];
			}
			return default(T);
		}

		public byte[] Serialize(Serializer serializer)
		{
			if (SerializedArgs != null)
			{
				foreach (SerializedArg arg in SerializedArgs)
				{
					arg.Serialize(serializer);
				}
			}

			return serializer.Serialize(this);
		}

		public static Message Deserialize(Serializer serializer, byte[] bytes)
		{
			Message msg = (Message) serializer.Deserialize(typeof(Message), bytes);

			// The serialization doesn't Serialize objects yet, so we do that now
			var args = new List<object>();
			try
			{
				foreach (SerializedArg arg in msg.SerializedArgs)
				{
					args.Add(arg.Deserialize(serializer));
				}
			}
			catch (TypeDeserializationException ex)
			{
				msg.Error = new RemoteError(ex);
			}
			msg.Args = args.ToArray();

			return msg;
		}

		public static Message CreateResponse(Message origMessage, object returnValue) {
			var msg = new Message();
			msg.Contract = origMessage.Contract;
			msg.FunctionName = origMessage.FunctionName;
			msg.Args = new[] {returnValue};
			msg.MessageID = origMessage.MessageID;
			msg.Type = MessageType.Response;
			if (returnValue is RemoteError)
			{
				msg.Error = (RemoteError)returnValue;
			}
			else
			{
				msg.SerializedArgs.Add(new SerializedArg(returnValue));
			}

			return msg;
		}

		internal string GetCancellationTokenId() {
			return Contract + "_:_" + MessageID.ToString();
		}
	}

	[ProtoContract]
	public class SerializedArg
	{
		[ProtoMember(1)]
		public string TypeName;

		[ProtoMember(2)]
		public byte[] Bytes;

		public object Deserialize(Serializer serializer) {
			object obj = null;
			if (Arg != null)
			{
				obj = Arg;
			}
			else if (Bytes != null)
			{
				obj = serializer.Deserialize(TypeName, Bytes);
			}
			return obj;
		}

		public object Arg;

		public void Serialize(Serializer serializer) {
			// for certain built-in types, ProtoBuff works fine. But for those other ones (usually just CCollection),
			// we need to do our own serialization.
			Bytes = serializer.Serialize(Arg, out TypeName);
		}

		public SerializedArg(object arg) {
			Arg = arg;
		}

		public SerializedArg() {
		}
	}

	class OutboxItem
	{
		public OutboxItem(byte[] bytes, TransportDirective directive = TransportDirective.Message)
		{
			Directive = directive;
			Bytes = bytes;
		}

		public TransportDirective Directive;
		public byte[] Bytes;
	}

	class InboxItem
	{
		public InboxItem() {
		}

		public byte[] Bytes;
	}

	public abstract class Remotable : RemotableBase
	{
		public static RemapMethodNameCheck MethodNameRemapper {
			get;
			set;
		}

		/// <summary>
		///     Not fired on client, only on service.
		/// </summary>
		public event EventHandler<Exception> ContextExceptionEvent;

		private IClientTransport _transport;

		public IClientTransport Transport {
			get { return _transport; }
		}

		public Remotable() {
		}

		public Remotable(string contractID, IClientTransport transport)
		{
			ContractID = contractID;
			SetTransport(transport);
		}

		public virtual void SetTransport(IClientTransport transport) {
			if (_transport != null) {
				_transport.ConnectionChangedEvent -= OnConnectionChanged;
			}
			_transport = transport;
			_transport.RegisterRemotable(this);
			_transport.ConnectionChangedEvent += OnConnectionChanged;
		}

		/// <summary>
		///     Handles a message appearing on the wire SetTransport. It goes on a specialized background thread to prevent the
		///     destruction of the serial, per-connection Read thercead (it listens for incoming messages, it doesn't handle anything).
		/// </summary>
		private async Task ProcessMessage(Message message) {
			try {
				if (message.Type == MessageType.InvokeFunction && !string.IsNullOrEmpty(message.FunctionName))
                {
                    // invoke function
                    object returnValue = null;

                    MethodInfo method = GetInvokableMethod(message.FunctionName);
                    if (method != null)
                    {
                        returnValue = method.Invoke(this, message.Args);
                    }
                    else
                    {
                        returnValue = new RemoteError(new Exception($"Method [{message.FunctionName}]: could not be found."));
                    }
                    _transport.SendMessageAsync(Message.CreateResponse( message, returnValue));
                    return;
                }
                if (message.Type == MessageType.InvokeEvent) {
                    await _eventHandlers.InvokeAsync(message.FunctionName, message.Args);
				}
			}
			catch (Exception e) {
				ContextExceptionEvent?.Invoke(this, e);
				// the service waits for an answer to its call, so it gets the error
				if (message.Type == MessageType.InvokeFunction) {
					_transport.SendMessageAsync(Message.CreateResponse(message, new RemoteError(e is TargetInvocationException ? e.InnerException : e)));
				}
			}
		}

		/// <summary>
		///     Looks up a public method of the concrete remotable; infrastructure members declared on
		///     Remotable and its base types are not callable by name.
		/// </summary>
		private MethodInfo GetInvokableMethod(string functionName) {
			MethodInfo method = GetType().GetMethod(functionName);
			if (method != null && method.GetBaseDefinition().DeclaringType.IsAssignableFrom(typeof(Remotable))) {
				return null;
			}
			return method;
		}

		/// <summary>
		///     threadsafe
		///     If there is an error calling RPC, we'll throw a RemotingException
		/// </summary>
		protected void DoRemoteFunction(string functionName, params object[] args) {
			CheckUsable();
			try {
				var task = DoRemoteFunctionAsync<object>(functionName, args);
				task.GetAwaiter().GetResult();
			}
			catch (AggregateException ex)
			{
			    // to simulate 4.6 behavior
				throw ex.InnerException;
			}
			// blocking, so we wait for a return value
		}

		/// <summary>
		///     threadsafe
		///     If there is an error calling RPC, we'll throw a RemotingException
		/// </summary>
		protected T DoRemoteFunction<T>(string functionName, params object[] args) {
			CheckUsable();
			// blocking, so we wait for a return value
			Task<T> msg = DoRemoteFunctionAsync<T>(functionName, args);
			try
			{
				return msg.GetAwaiter().GetResult();
			}
			catch (AggregateException ex)
			{
			    // to simulate 4.6 behavior
				throw ex.InnerException;
			}
		}

		protected void DoRemoteFunctionNoWait(string functionName, params object[] args) {
			CheckUsable();
#pragma warning disable 4014
			DoRemoteFunctionAsync<object>(functionName, args);
#pragma warning restore 4014
		}

		protected Task DoRemoteFunctionAsync(string functionName, params object[] args) {
			CheckUsable();
			return DoRemoteFunctionAsync<object>(functionName, args);
		}

		protected Task<T> DoRemoteFunctionAsync<T>(string functionName, params object[] args) {
			CheckUsable();

			if (MethodNameRemapper != null)
			{
				string newMethodName = MethodNameRemapper(this, functionName);
				if (!string.IsNullOrEmpty(newMethodName))
				{
					functionName = newMethodName;
				}
			}

			var message = new Message(MessageType.InvokeFunction, ContractID, functionName, args);
			var waitableMsg = new WaitableMessage<T>(message.MessageID) {
				Signature = ContractID + functionName,
				TimeStarted = DateTime.UtcNow
			};

			if (_waitableMessages?.TryAdd(message.MessageID, waitableMsg) != true) {
				waitableMsg.SetCancelled();
			}
			else {
				_transport.SendMessageAsync(message);
			}

			// check for cancellation
			CancellationTokenRegistration? cancelRegistration = null;
			if (args.Length > 0 && args[args.Length - 1] is CancellationToken) {
				var cancelToken = (CancellationToken) args[args.Length - 1];

				cancelRegistration = cancelToken.Register(() =>
				{
					if (!waitableMsg.IsComplete) {
						waitableMsg.SetCancelled();
					}
					_transport.SendMessageAsync(new Message {
						Type = MessageType.CancelInvoke,
						MessageID = message.MessageID,
						Contract = message.Contract,
						FunctionName = message.FunctionName,
					});
				});
			}

			Task<T> t = waitableMsg.TaskCompletionSource.Task;
			// Clean up CancellationToken registrations after the task is complete
			if (cancelRegistration.HasValue) {
				t.ContinueWith(_ =>
				{
					cancelRegistration.Value.Dispose();
				}, TaskScheduler.Default);
			}

			// Unit tests run with a SynchronizationContext, however doing a synchronous Wait() on the Task or
			// forcing async continuations causes the tests to get automatically executed and threads killed, so
			// we just default the SynchronizationContext to ConfigureAwait(false)
			if (SynchronizationContext.Current != null) {
				t.ConfigureAwait(false);
			}

			return t;
		}

		public bool IsWaitingForMessage(Message message) {
			return _waitableMessages.ContainsKey(message.MessageID);
		}

		/// <summary>
		///     IMPORTANT: Invoked on the networking thread. You must not doing anything blocking here.
		/// </summary>
		/// <param name="message"></param>
		public void ReceivedMessage(Message message) {
			CheckUsable();
			if (message.Type == MessageType.InvokeFunction || message.Type == MessageType.InvokeEvent)
			{
				// process the function on a separate thread, since it is foreign code
				_transport.DispatchAction(() => ProcessMessage(message));
			}
			else if (message.Type == MessageType.Response) {

				if (_waitableMessages?.TryRemove(message.MessageID, out var taskItem) == true)
				{
					if (message.Error != null)
					{
						taskItem.SetException(message.Error.GetException());
					}
					else
					{
						object result = message.GetSingleResult();

						if (result is Remotable)
						{
							((Remotable) result).SetTransport(Transport);
						}
						else if (result is Array array && array.Length > 0 && array.GetValue(0) is Remotable)
						{
							foreach (object entry in array)
							{
								((Remotable) entry).SetTransport(Transport);
							}
						}

						// It's critical that the task continuation (user code) runs off the Read thread, or the user's code
						// can block and prevent new messages from being read off the wire. This wreaks havoc.
						Task.Run(() =>
						{
							taskItem.SetResult(result);
						});
					}
				}
				else
				{
					HandleMissingRemoteMessage(message);
				}
			}
		}

		// This may be called on seperate threads to the transport.SetTransport, if the service object is disposed from off the service tread
		protected virtual void HandleMissingRemoteMessage(Message message) {
			if (!IsDisposed)
			{
				if (message.Error != null)
				{
                    throw new Exception($"Exception from service in response to '{message.FunctionName}' on '{message.Contract}'", message.Error.GetException());
                }
                throw new Exception($"Could not find waitable message of ID {message.MessageID}, message function {message.FunctionName}, contract {message.Contract}");
			}
		}

		#region Events

		/// <summary>
		///     When we're being used, whenever the client disconnects then comes back, we want to
		///     resubscribe to all event handlers
		/// </summary>
		/// <param name="transport"></param>
		/// <param name="state"></param>
		private void OnConnectionChanged(IClientTransport transport, ConnectionState state) {
			if (transport.IsConnected) {
				ResubscribeEvents();
			}
			else if (state == ConnectionState.ForcefullyDisconnected) {
				Dispose();
			}
		}

		/// <summary>
		///     Whenever we reconnect to the client, we no longer know if we're still supposed to subscribe / unsubscribe
		/// </summary>
		public void ResubscribeEvents() {
			CheckUsable();
			foreach (KeyValuePair<string, EventHandlers> kvp in _eventHandlers) {
				var message = new Message(MessageType.EventSubscribe, ContractID, kvp.Key);
				_transport.SendMessageAsync(message);
			}
		}

		/// <summary>
		///     This is a better way of subscribing to events, that takes a name of the event as
		///     string. This way you can have events not only priority based.
		/// </summary>
		/// <param name="eventName"></param>
		/// <param name="callback"></param>
		public void SubscribeEventFirstCalled(string eventName, Delegate callback) {
			CheckUsable();
			_eventHandlers.SetFirstCalled(eventName, callback);
			if (callback != null) {
				EnsureEventRegisteredOnServer(eventName);
			}
			else {
				UnregisterEventFromServerWhenNoEvents(eventName);
			}
		}

		/// <summary>
		///     Note: It will subscribe to the client using the function name instead of the Event
		///     name.
		/// </summary>
		/// <param name="callback"></param>
		public void SubscribeEvent(Delegate callback,
			[CallerMemberName] string eventName = null) {
			if (MethodNameRemapper != null)
			{
				string newEventName = MethodNameRemapper(this, eventName);
				if (!string.IsNullOrEmpty(newEventName))
				{
					eventName = newEventName;
				}
			}
			CheckUsable();
			_eventHandlers.Add(eventName, callback);
			EnsureEventRegisteredOnServer(eventName);
		}

		private void EnsureEventRegisteredOnServer(string eventName) {
			if (_eventHandlers.TryGetValue(eventName, out EventHandlers handlers)) {
				if (handlers.ShouldSubscribe()) {
					handlers.SetSubscribed();
					var message = new Message(MessageType.EventSubscribe, ContractID, eventName);
					_transport.SendMessageAsync(message);
				}
			}
		}

		private void UnregisterEventFromServerWhenNoEvents(string eventName) {
			if (_eventHandlers.TryGetValue(eventName, out EventHandlers handlers)) {
				// If nothing is listening, unsubscribe
				if (handlers.ShouldUnsubscribe()) {
					handlers.SetUnsubscribed();
					var message = new Message(MessageType.EventUnscubscribe, ContractID, eventName);
					_transport.SendMessageAsync(message);
				}
			}
		}

		protected bool CheckUsable(bool throwExIfUnusable = true) {
			if (IsDisposed)
			{
				if (throwExIfUnusable)
				{
					throw new OperationCanceledException(GetType().FullName + " remotable service is disposed");
				}
				return false;
			}

			if (!Transport.IsConnected)
			{
				if (throwExIfUnusable)
				{
					throw new OperationCanceledException(GetType().FullName + " remotable service's transport is not connected");
				}
				return false;
			}

			return true;
		}

		/// <summary>
		///     The callback must be the exact same as what was originally subscribed with
		/// </summary>
		/// <param name="callback"></param>
		public void UnsubscribeEvent(Delegate callback,
			[CallerMemberName] string eventName = null) {
			if (!CheckUsable(false)) {
				// Otherwise the caller may fail with DoubleDisposeException
				return;
			}

			if (MethodNameRemapper != null)
			{
				string newEventName = MethodNameRemapper(this, eventName);
				if (!string.IsNullOrEmpty(newEventName))
				{
					eventName = newEventName;
				}
			}

			if (_eventHandlers.ContainsKey(eventName)) {
				_eventHandlers.Remove(eventName, callback);
			}

			UnregisterEventFromServerWhenNoEvents(eventName);
		}

		#endregion

		public override void Dispose() {
			if (!IsDisposed && _transport != null) {
				_transport.ConnectionChangedEvent -= OnConnectionChanged;
				_transport.UnregisterRemotable(this);
			}
			base.Dispose();
		}

		private class ProfileInfo
		{
			internal long Count;
			internal TimeSpan TotalTime;
		}
	}

	public abstract class RemotableBase : IDisposable
	{
		public static FormatExceptionToJSON ServerExceptionFormatter
		{
			get;
			set;
		}

		public static FormatJsonToException ServerExceptionUnformatter
		{
			get;
			set;
		}

		public string ContractID
		{
			get;
			set;
		}

		public bool IsDisposed { get; private set; }

		public int WaitingMessageCount {
			get {
				return _waitableMessages.Count;
			}
		}

		protected EventCallbackMap _eventHandlers;
		protected ConcurrentDictionary<int, WaitableMessageBase> _waitableMessages;

		public RemotableBase() {
			_eventHandlers = new EventCallbackMap();
			_waitableMessages = new ConcurrentDictionary<int, WaitableMessageBase>();
		}

		public string GetMemberName([CallerMemberName] string memberName = null) {
			return memberName;
		}

		~RemotableBase()
		{
			Dispose();
		}

		public virtual void Dispose() {
			if (!IsDisposed)
			{
				IsDisposed = true;
				_eventHandlers.Clear();

				foreach (var kvp in _waitableMessages.ToArray())
				{
					if (_waitableMessages.TryGetValue(kvp.Key, out var waitableMessage))
					{
						if (!waitableMessage.IsComplete)
						{
							waitableMessage.SetCancelled();
						}
					}
				}
			}
		}

		/// <summary>
		///     eventCallback and eventCallbackAsync are optional. They must support the same arguments as the event. They're
		///     supplied as a convenience so you don't have to manually inject the event handlers.
		///     Instead of having to do:
		///     Event() { FireEvent }
		///     Because you have example:
		///     Event(bool param1, string param2) -- you'd have to have multiple FireEvent that supports all the different signatures
		///     you'd like to use
		///     Instead, you simply do:
		///     Event.BoolStringEvent() { this.FireEvent(eventCallback) }
		///     And when you want to fire your event:
		///     FireEvent("event", eventCallback);
		/// </summary>
		/// <param name="eventCallback"></param>
		/// <param name="eventCallbackAsync"></param>
		protected void InjectEventHandlers(EventCallbackHandler eventCallback, EventCallbackHandlerAsync eventCallbackAsync) {
			// When a remote client calls this remotable interface, it sends the name of the event 'EventDidStuff',
			// so the name needs to match exactly what is in the interface
			foreach (EventInfo eventInfo in GetType().GetInterfaces().SelectMany(t => t.GetEvents()).ToArray()) {
				// We can't use the protobuff mechanism for invoking our actions, because Protobuff doesn't support polymorphic
				// interfaces, which means we can't have our examples of IEvents in our derived interfaces as events. We have to
				// therefore inject our events manually
				MethodInfo invoke = eventInfo.EventHandlerType.GetMethod("Invoke");
				ParameterExpression[] parameters = invoke.GetParameters().Select(parameter => Expression.Parameter(parameter.ParameterType)).ToArray();

				var callbackHelper = new EventCallbackHelper(eventInfo.Name, eventCallback, eventCallbackAsync);
				bool isAsync = invoke.ReturnType == typeof(Task);
				// find the matching method we need to call
				MethodInfo method = callbackHelper.GetType().GetMethods().FirstOrDefault(mi => mi.Name.StartsWith("Args", StringComparison.Ordinal) && mi.GetParameters().Length == parameters.Length && mi.Name.EndsWith("Async") == isAsync);
				if (method == null) {
					throw new Exception($"Add a delegate that supports {parameters.Length} parameters!");
				}

				var d = Expression.Lambda(eventInfo.EventHandlerType, Expression.Call(Expression.Constant(callbackHelper), method, parameters), parameters).Compile();

				eventInfo.AddEventHandler(this, d);
			}
		}
	}

	public class RemotableService : RemotableBase
	{
		private readonly IServerTransport _transport;

		public IServerTransport Transport {
			get { return _transport; }
		}

		private ConcurrentDictionary<string, ClientSubscriptions> _eventSubscriptions = new ConcurrentDictionary<string, ClientSubscriptions>();

		/// <summary>
		///     Invoked on a networking threads, that can overlap. You may need to synchronize
		///     shared data that is touched during this function.
		///     By convention, we assume the service interface to be "IInterfaceName + Service".
		///     The client is assumed to be "IInterfaceName".
		/// </summary>
		/// <param name="transport"></param>
		/// <param name="serviceContractTypeName">
		///     The name of the contract expected of the remotable endpoints.
		///     <param name="isSingletonService"></param>
		///     i.e. "IMyObjectService"
		/// </param>
		public RemotableService(IServerTransport transport, string serviceContractTypeName, bool isSingletonService = false)
		{
			ContractID = serviceContractTypeName + "-" + Guid.NewGuid().ToBase62();

			_transport = transport;
			if (transport != null)
			{
				if (isSingletonService)
				{
					transport.RegisterAsServiceSingleton(serviceContractTypeName, this);
				}
				transport.RegisterRemotable(this);
				_transport.ClientDisconnectedEvent += OnClientDisconnect;
				InjectEventHandlers(FireEvent, FireEventAsync);
			}
		}

		/// <summary>
		///     These versions are only used in case the service wants to be a functionname client
		///     async -- if you're not using eventhandlers they do nothing
		/// </summary>
		protected TaskCompletionSource<T> DoRemoteFunctionAsync<T>(int clientID, string functionName, params object[] args) {
			var message = new Message(MessageType.InvokeFunction, ContractID, functionName, args);
			message.Contract = ContractID;
			var waitableMsg = new WaitableMessage<T>(message.MessageID) {
				Signature = ContractID + functionName,
				TimeStarted = DateTime.UtcNow
			};

			if (_waitableMessages?.TryAdd(message.MessageID, waitableMsg) != true) {
				waitableMsg.SetCancelled();
			}
			else {
				_transport.SendMessageAsync(clientID, message);
			}

			return waitableMsg.TaskCompletionSource;
		}

		/// <summary>
		///     Fires the event -- non-threadsafe
		/// </summary>
		/// <param name="eventName"></param>
		/// <param name="args"></param>
		protected void FireEvent(string eventName,
			params object[] args) {
			if (_eventSubscriptions.TryGetValue(eventName, out ClientSubscriptions subs)) {
				List<Subscription> invokeList = subs.GetInvokeList(args);

				var message = new Message(MessageType.InvokeEvent, ContractID, eventName, args);
				message.Contract = ContractID;
				message.Type = MessageType.InvokeEvent;
				foreach (Subscription sub in invokeList) {
					_transport.SendMessageAsync(sub.ClientID, message);
				}
			}
		}

		/// <summary>
		///     Fires the event -- non-threadsafe
		/// </summary>
		/// <param name="eventName"></param>
		/// <param name="args"></param>
		protected Task FireEventAsync(string eventName,
			params object[] args) {
			if (_eventSubscriptions.TryGetValue(eventName, out ClientSubscriptions subs)) {
				List<Subscription> invokeList = subs.GetInvokeList(args);

				var message = new Message(MessageType.InvokeEvent, ContractID, eventName, args);
				message.Contract = ContractID;
				message.Type = MessageType.InvokeEvent;
				foreach (Subscription sub in invokeList) {
					_transport.SendMessageAsync(sub.ClientID, message);
				}
			}
			return Task.CompletedTask;
		}

		private void OnClientDisconnect(ClientInfo client) {
			foreach (string key in _eventSubscriptions.Keys.ToArray()) {
				if (_eventSubscriptions.TryGetValue(key, out ClientSubscriptions subs)) {
					subs.Remove(client.ID);
				}
			}
		}

		private ClientInfo _lastInvoker;

		/// <summary>
		/// Most recent invoker of an function that's now running.
		/// </summary>
		public ClientInfo LastInvoker {
			get { return _lastInvoker; }
		}

		/// <summary>
		/// Most recenter invoker of a function that's now running.
		/// </summary>
		public int LastInvokerID {
			get {
				if (_lastInvoker == null) {
					return 0;
				}
				return _lastInvoker.ID;
			}
		}

		/// <summary>
		///     Looks up a public method of the concrete service; infrastructure members declared on
		///     RemotableService and its base types are not callable by name.
		/// </summary>
		private MethodInfo GetInvokableMethod(string functionName) {
			MethodInfo method = GetType().GetTypeInfo().GetMethod(functionName);
			if (method != null && method.GetBaseDefinition().DeclaringType.IsAssignableFrom(typeof(RemotableService))) {
				return null;
			}
			return method;
		}

		public bool IsCancelable(Message message) {
			MethodInfo method = GetInvokableMethod(message.FunctionName);
			if (method != null)
			{
				// cancellation is opt-in; only functions that take a cancellation token as a parameter will be checkeda
				ParameterInfo param = method.GetParameters().LastOrDefault();
				if (param?.ParameterType == typeof(CancellationToken))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		///     IMPORTANT: invoked on the networking thread. You must not doing anything blocking here.
		/// </summary>
		/// <param name="client"></param>
		/// <param name="message"></param>
		/// <param name="cancelToken"></param>
		public async Task OnMessageReceived(ClientInfo client, Message message, CancellationToken cancelToken) {
			if (message.Type == MessageType.InvokeFunction && !string.IsNullOrEmpty(message.FunctionName))
            {
                // invoke function
                object returnValue = null;

				try {
					MethodInfo method = GetInvokableMethod(message.FunctionName);
					if (method != null) {
						_lastInvoker = client;

						object[] args = message.Args;
						ParameterInfo[] parameters = method.GetParameters();

						// Supply default values for the remaining parameters that have them (usually cancellation tokens)
						while (parameters.Length > args.Length && (parameters[args.Length].IsOptional || parameters[args.Length].ParameterType == typeof(CancellationToken))) {
							Array.Resize(ref args, args.Length + 1);
							if (parameters[args.Length - 1].ParameterType == typeof(CancellationToken)) {
								args[args.Length - 1] = cancelToken;
							}
							else {
								args[args.Length - 1] = parameters[args.Length - 1].DefaultValue;
							}
						}
						// Trim off unnecessary parameters
						if (parameters.Length < args.Length) {
							Array.Resize(ref args, parameters.Length);
						}

						if (method.ReturnType.GetTypeInfo().IsSubclassOf(typeof(Task))) {
							Task task = (Task) method.Invoke(this, args);
							// I can't find ANY way to get at a result without a tremendous amount of gymnastics
#pragma warning disable 4014
							await task;

							// I really, really want to use this function here... It's internal. I understand that Msft might change it and break this code
							// in the future, but considering the below solutions, I don't see another choice.
							returnValue = TaskExtensions.GetResult(task);
#pragma warning restore 4014
						}
						else if (method.ReturnType == typeof(Task)) {
#pragma warning disable 4014
							await (Task) method.Invoke(this, args);
#pragma warning restore 4014
						}
						else {
							returnValue = method.Invoke(this, args);
						}
					}
					else {
						throw new Exception($"Method [{message.FunctionName}]: could not be found.");
					}
				}
				catch (Exception ex) {
					// Exceptions inside the service function are pushed into the response data for the definition, unless they're
					// network errors or something similar. This way a function that returns a value can propagate its exceptions back to
					// the client function invoked
					if (ex is AggregateException || ex is TargetInvocationException) {
						ex = ex.InnerException;
					}
					returnValue = new RemoteError(ex);
				}

				// Send the response back
				Message response = Message.CreateResponse( message, returnValue);
				_transport.SendMessageAsync(client.ID, response);
			}
			else if (message.Type == MessageType.InvokeEvent) {
#pragma warning disable 4014
				await _eventHandlers.InvokeAsync(message.FunctionName, message.Args);
#pragma warning restore 4014
			}
			else if (message.Type == MessageType.Response) {
				// waitable messages are promises we began waiting for when an AsyncFuncition gets fired.
				if (_waitableMessages?.TryRemove(message.MessageID, out WaitableMessageBase item) == true) {
					if (message.Error != null) {
						item.SetException(message.Error.GetException());
					}
					else {
						item.SetResult(message.GetSingleResult());
					}
				}
			}
			else if (message.Type == MessageType.EventSubscribe) {
				SubscribeClient(message.FunctionName,
					client.ID); // Function names and EventNames may be different, this should be the event name
			}
			else if (message.Type == MessageType.EventUnscubscribe) {
				UnsubscribeEvent(message.FunctionName,
					client.ID); // Function names and EventNames may be different, this should be the event name
			}
		}

		private void UnsubscribeEvent(string eventName, int clientID) {
			if (_eventSubscriptions.TryGetValue(eventName, out ClientSubscriptions subscriptions)) {
				subscriptions.Remove(clientID);
			}
		}

		protected void SubscribeClient(string eventName,
			int clientID) {
			var entry = _eventSubscriptions.GetOrAdd(eventName, new ClientSubscriptions(eventName));
			if (entry == null)
			{
				throw new Exception($"null subscriptions for {eventName}, {clientID}");
			}
			entry?.Add(clientID);
		}

		public override void Dispose() {
			if (!IsDisposed && _transport != null)
			{
				_transport.ClientDisconnectedEvent -= OnClientDisconnect;
				_transport.UnregisterRemotable(this);
			}
			base.Dispose();
		}
	}

	public class ServiceNotFoundException : Exception
	{
		public ServiceNotFoundException(Message message)
			: base($"Attempted to \"{message.Type}: {message.FunctionName}\" on a missing contract {message.Contract}")
		{
		}
	}

	public class RemoteException : Exception
	{
		public RemoteException(string message) : base(message)
		{
		}
	}

	public class TypeDeserializationException : Exception
	{
		public string UnknownTypeName { get; private set; }

		public TypeDeserializationException(string typeName)
			: base($"Could not deserialize into unknown type {typeName}")
		{
			UnknownTypeName = typeName;
		}
	}
}
