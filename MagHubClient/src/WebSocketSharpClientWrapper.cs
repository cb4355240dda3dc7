/*
 * Adapts a WebSocketSharp socket to the System.Net.WebSockets.WebSocket abstract class. Library
 * events become receive results: OnMessage and OnClose post entries to a BufferBlock that
 * ReceiveAsync drains. A message larger than the caller's buffer is handed out over several calls
 * through _pendingResult and _pendingOffset. SendAsync gathers fragments in _pendingSend until
 * endOfMessage, then passes the whole message to the library's callback-based send. ConnectAsync
 * must succeed before sending or closing, because both use _socket; Dispose detaches the handlers
 * and completes the queue.
 */
using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using System.IO;
using System.Text;

namespace MagHubClient
{
	public class WebSocketSharpClientWrapper : WebSocket
	{
		/// <summary>
		/// Set by ConnectAsync and Socket_OnClose; returned by State.
		/// </summary>
		WebSocketState _state;
		WebSocketSharp.WebSocket _socket;
		/// <summary>
		/// Queue between the library's event callbacks and ReceiveAsync; each entry is one whole
		/// message or one close notice.
		/// </summary>
		BufferBlock<SocketSharpReceiveResult> _recvBufferBlock;
		/// <summary>
		/// Message that an earlier ReceiveAsync only partly copied out, with _pendingOffset
		/// counting the bytes already returned.
		/// </summary>
		SocketSharpReceiveResult _pendingResult;
		int _pendingOffset;
		/// <summary>
		/// Outgoing fragments not yet sent; null when no message is being gathered.
		/// </summary>
		MemoryStream _pendingSend;

		private class SocketSharpReceiveResult {
			public WebSocketReceiveResult WebSocketReceiveResult { get; set; }
			/// <summary>
			/// Null for close entries, which carry only the close result.
			/// </summary>
			public Byte[] Buffer { get; set; }
		}

		public override System.Net.WebSockets.WebSocketCloseStatus? CloseStatus
		{
			// Close status is not tracked here; it reaches callers only inside the close receive
			// result.
			get { return null; }
		}

		public override string CloseStatusDescription
		{
			get { return null; }
		}

		public override WebSocketState State
		{
			get { return _state; }
		}

		public override string SubProtocol
		{
			get { return null; }
		}

		public WebSocketSharpClientWrapper()
		{
			_state = WebSocketState.None;
			_recvBufferBlock = new BufferBlock<SocketSharpReceiveResult>();
		}

		public async Task ConnectAsync(Uri uri, CancellationToken cancellationToken)
		{
			_state = WebSocketState.Connecting;
			_socket = new WebSocketSharp.WebSocket(uri.ToString());

			TaskCompletionSource<Object> openTcs = new TaskCompletionSource<Object>();
			// Cancelling the token ends the wait with a cancellation instead of an open.
			cancellationToken.Register(() => openTcs.TrySetCanceled());

			EventHandler openHandler = (s, e) => openTcs.TrySetResult(null);
			EventHandler<WebSocketSharp.CloseEventArgs> closeHandler =
				(s, e) => openTcs.TrySetException(new Exception(e.Reason));

			_socket.OnOpen += openHandler;
			_socket.OnClose += closeHandler;
			
			// These handlers stay attached for the socket's lifetime and are added before
			// connecting.
			_socket.OnError += Socket_OnError;
			_socket.OnMessage += Socket_OnMessage;
			_socket.OnClose += Socket_OnClose;

			try
			{
				_socket.ConnectAsync();
				await openTcs.Task;

				// Open-only handlers are removed so later close events no longer touch the
				// finished completion source.
				_socket.OnOpen -= openHandler;
				_socket.OnClose -= closeHandler;

				_state = WebSocketState.Open;
			}
			catch
			{
				// On failure or cancellation, every handler is detached and the socket is
				// disposed, leaving _socket null and _state at Connecting.
				_socket.OnOpen -= openHandler;
				_socket.OnClose -= closeHandler;

				_socket.OnError -= Socket_OnError;
				_socket.OnMessage -= Socket_OnMessage;
				_socket.OnClose -= Socket_OnClose;
				((IDisposable)_socket).Dispose();
				_socket = null;

				throw;
			}
		}


		private void Socket_OnClose(object sender, WebSocketSharp.CloseEventArgs e)
		{
			// Clean close maps to Closed with NormalClosure; otherwise Aborted with
			// EndpointUnavailable.
			_state = e.WasClean ? WebSocketState.Closed : WebSocketState.Aborted;

			WebSocketCloseStatus closeStatus = e.WasClean ? WebSocketCloseStatus.NormalClosure : WebSocketCloseStatus.EndpointUnavailable;

			SocketSharpReceiveResult rcvResult = new SocketSharpReceiveResult
			{
				WebSocketReceiveResult = new WebSocketReceiveResult(0, WebSocketMessageType.Close, true, closeStatus, e.Reason)
			};

			// Posting the close as a queue entry lets a waiting ReceiveAsync return a Close
			// result.
			_recvBufferBlock.Post(rcvResult);
		}

		private void Socket_OnMessage(object sender, WebSocketSharp.MessageEventArgs e)
		{
			if (!e.IsText && !e.IsBinary)
			{
				return; // we don't handle 'Ping' messages from WebSocketSharp implementations.
			}

			SocketSharpReceiveResult rcvResult = new SocketSharpReceiveResult
			{
				Buffer = e.RawData,
				WebSocketReceiveResult = new WebSocketReceiveResult(e.RawData.Length, e.IsBinary ? WebSocketMessageType.Binary : WebSocketMessageType.Text, true)
			};

			_recvBufferBlock.Post(rcvResult);
		}

		private void Socket_OnError(object sender, WebSocketSharp.ErrorEventArgs e)
		{
			Console.WriteLine("WEBSOCKETSHARP ERROR: " + e.Message);
		}

		/// <summary>
		/// Example: a 10-byte message read with a 4-byte buffer. Call one copies bytes 0–3 and
		/// returns 4, not ending the message. Call two returns 4 more, also not ending it. Call
		/// three copies the last 2, clears the pending state and returns 2, ending the message.
		/// </summary>
		public override async Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken cancellationToken)
		{
			SocketSharpReceiveResult rcvResult = _pendingResult ?? await _recvBufferBlock.ReceiveAsync(cancellationToken);

			if (rcvResult.Buffer != null)
			{
				int offset = _pendingOffset;
				int remaining = rcvResult.Buffer.Length - offset;
				int count = Math.Min(remaining, buffer.Count);
				Buffer.BlockCopy(rcvResult.Buffer, offset, buffer.Array, buffer.Offset, count);

				WebSocketMessageType messageType = rcvResult.WebSocketReceiveResult.MessageType;

				if (count < remaining)
				{
					_pendingResult = rcvResult;
					_pendingOffset = offset + count;
					return new WebSocketReceiveResult(count, messageType, false);
				}

				_pendingResult = null;
				_pendingOffset = 0;

				// When the whole message fits in one call, the queued result already has the right
				// count and end flag.
				if (offset != 0)
				{
					return new WebSocketReceiveResult(count, messageType, true);
				}
			}

			return rcvResult.WebSocketReceiveResult;
		}

		public override async Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType messageType, bool endOfMessage, CancellationToken cancellationToken)
		{
			// websocket-sharp sends whole messages, so the fragments of one are gathered until its last
			if (!endOfMessage || _pendingSend != null)
			{
				_pendingSend = _pendingSend ?? new MemoryStream();
				_pendingSend.Write(buffer.Array, buffer.Offset, buffer.Count);
				if (!endOfMessage)
					return;
				// Gathered fragments replace the caller's buffer, so the code below sends the
				// whole message.
				buffer = new ArraySegment<byte>(_pendingSend.ToArray());
				_pendingSend = null;
			}
			using (MemoryStream memStream = new MemoryStream(buffer.Array, buffer.Offset, buffer.Count, false)) {
				// Library callback reports a success flag; false becomes a WebSocketException.
				TaskCompletionSource<Boolean> sendTcs = new TaskCompletionSource<Boolean>();
				using CancellationTokenRegistration registration = cancellationToken.Register(() => sendTcs.TrySetCanceled());
				if (messageType == WebSocketMessageType.Text)
					_socket.SendAsync(Encoding.UTF8.GetString(buffer.Array, buffer.Offset, buffer.Count), (completed) => sendTcs.TrySetResult(completed));
				else
					_socket.SendAsync(memStream, buffer.Count, (completed) => sendTcs.TrySetResult(completed));
				if (!await sendTcs.Task)
					throw new WebSocketException("The message could not be sent");
			}
		}

		public override void Abort()
		{
			Dispose();
		}

		public override async Task CloseAsync(WebSocketCloseStatus closeStatus, string statusDescription, CancellationToken cancellationToken)
		{
			// Completes when the library raises its close event after the close handshake.
			TaskCompletionSource<WebSocketSharp.CloseEventArgs> closeTcs = new TaskCompletionSource<WebSocketSharp.CloseEventArgs>();
			cancellationToken.Register(() => closeTcs.TrySetCanceled());

			EventHandler<WebSocketSharp.CloseEventArgs> closeHandler = (s, e) => closeTcs.TrySetResult(e);
			_socket.OnClose += closeHandler;
			try
			{
				// the connection has already ended, and its close event has come and gone
				if (_state == WebSocketState.Closed || _state == WebSocketState.Aborted)
					return;
				// Close status enum value is passed as the numeric close code.
				_socket.CloseAsync((ushort)closeStatus, statusDescription);
				await closeTcs.Task;
			}
			finally
			{
				_socket.OnClose -= closeHandler;
			}
		}

		public override Task CloseOutputAsync(WebSocketCloseStatus closeStatus, string statusDescription, CancellationToken cancellationToken)
		{
			throw new NotImplementedException();
		}

		public override void Dispose()
		{
			if (_socket != null)
			{
				_socket.OnError -= Socket_OnError;
				_socket.OnMessage -= Socket_OnMessage;
				_socket.OnClose -= Socket_OnClose;
				((IDisposable)_socket).Dispose();
				_socket = null;
			}
			// a receive that waits ends, as no close event will come for it
			_recvBufferBlock.Complete();
		}
	}
}
