using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using MagHubShared.Serialization;

namespace MagHubShared.ClientConnection
{
    /// <summary>
    /// Reads and writes hub messages over a WebSocket, one binary message each: the root type byte,
    /// the subtype byte, then the packed body
    /// </summary>
    public class MessageReaderWriter
    {
        private readonly WebSocket _webSocket;
        private readonly ISerializer _serializer;
        private readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1, 1);
        private TimeSpan _timeout = System.Threading.Timeout.InfiniteTimeSpan;
        private CancellationTokenSource _currentRead;

        public MessageReaderWriter(WebSocket webSocket, ISerializer serializer)
        {
            _webSocket = webSocket;
            _serializer = serializer;
        }

        /// <summary>
        /// How long a read may wait for the next message; infinite unless set. It also applies to a
        /// read that is already waiting.
        /// </summary>
        public TimeSpan Timeout
        {
            get { return _timeout; }
            set
            {
                _timeout = value;
                try
                {
                    _currentRead?.CancelAfter(value);
                }
                catch (ObjectDisposedException)
                { }
            }
        }

        /// <summary>
        /// Reads the next message; null when the peer closed the socket
        /// </summary>
        public async Task<object> ReadMessageAsync(CancellationToken cancellationToken)
        {
            using (var read = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                _currentRead = read;
                read.CancelAfter(_timeout);
                try
                {
                    var (result, bytes) = await _webSocket.ReceiveBinaryMessageAsync(read.Token);
                    if (result.MessageType == WebSocketMessageType.Close)
                        return null;
                    if (result.MessageType != WebSocketMessageType.Binary || bytes.Count < 2)
                        throw new InvalidDataException("A hub message must be binary and start with its two type bytes");
                    Type type = TypeMapping.GetMessageType((MagHubMessageRootType)bytes.Array[bytes.Offset], bytes.Array[bytes.Offset + 1]);
                    var body = new byte[bytes.Count - 2];
                    Array.Copy(bytes.Array, bytes.Offset + 2, body, 0, body.Length);
                    return _serializer.Unpack(type, body);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    throw new TimeoutException($"No message arrived within {_timeout}");
                }
                finally
                {
                    _currentRead = null;
                }
            }
        }

        public async Task WriteMessageAsync(object message, CancellationToken cancellationToken = default)
        {
            MagHubMessageTypesHeader header = TypeMapping.GetMessageTypeIDs(message);
            byte[] body = _serializer.Pack(message);
            var frame = new byte[body.Length + 2];
            frame[0] = (byte)header.RootType;
            frame[1] = header.SubType;
            body.CopyTo(frame, 2);

            await _writeLock.WaitAsync(cancellationToken);
            try
            {
                await _webSocket.SendAsync(new ArraySegment<byte>(frame), WebSocketMessageType.Binary, true, cancellationToken);
            }
            finally
            {
                _writeLock.Release();
            }
        }
    }
}
