/*
 * Receives one complete WebSocket message, however many frames it spans, as a stream, a byte
 * segment, a string or a deserialized object. Each method reads into a new fixed-size buffer in a
 * loop. A frame of the wrong message type ends the call with a null or default payload. A message
 * that fits in one read is returned without a stream copy, and longer messages are gathered in a
 * MemoryStream until EndOfMessage. The WebSocketReceiveResult is always returned, so callers can
 * check for close frames.
 */
using MagHubShared.Serialization;
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MagHubShared
{
    public static class WebSocketExtensions
    {
        /// <summary>
        /// The default size in bytes of the receive buffer.
        /// </summary>
        const int BUFFER_SIZE = 10240;

        /// <summary>
        /// Gives default(T) when the message is not binary, such as a close frame.
        /// </summary>
        public static async Task<(WebSocketReceiveResult, T)> ReceiveAsync<T>(this WebSocket webSocket, ISerializer serializer, CancellationToken cancelToken = default, int bufferSize = BUFFER_SIZE)
        {
            (var result, var ms) = await webSocket.ReceiveMemoryStreamAsync(cancelToken, bufferSize);

            if (ms is null)
                return (result, default);

            using (ms)
                return (result, serializer.Unpack<T>(ms));
        }

        /// <summary>
        /// True for every state except Aborted and Closed, including CloseSent and CloseReceived.
        /// </summary>
        public static bool IsSafeToClose(this WebSocket webSocket) => webSocket.State != WebSocketState.Aborted && webSocket.State != WebSocketState.Closed;

        public static async Task<(WebSocketReceiveResult, MemoryStream)> ReceiveMemoryStreamAsync(this WebSocket webSocket, CancellationToken cancelToken = default, int bufferSize = BUFFER_SIZE)
        {
            MemoryStream ms = null;
            // Reused for every frame, so each frame's bytes are copied into the stream before the
            // next read overwrites them. Example: with 10,240 bytes per read, a 25,000-byte
            // message needs at least three reads.
            var buffer = new ArraySegment<byte>(new byte[bufferSize]);
            WebSocketReceiveResult result;
            do
            {
                result = await webSocket.ReceiveAsync(buffer, cancelToken);

                if (result.MessageType != WebSocketMessageType.Binary)
                    return (result, null);

                // Wraps the buffer without copying; that stream is fixed-size and already
                // positioned at 0.
                if (ms is null && result.EndOfMessage)
                    return (result, new MemoryStream(buffer.Array, buffer.Offset, result.Count));

                ms = ms ?? new MemoryStream();
                ms.Write(buffer.Array, buffer.Offset, result.Count);
            } while (!result.EndOfMessage);

            // Rewinds after writing so readers start at the first byte.
            ms.Seek(0, SeekOrigin.Begin);

            return (result, ms);
        }

        public static async Task<(WebSocketReceiveResult, ArraySegment<byte>)> ReceiveBinaryMessageAsync(this WebSocket webSocket, CancellationToken cancelToken = default, int bufferSize = BUFFER_SIZE)
        {
            MemoryStream ms = null;

            try
            {
                var buffer = new ArraySegment<byte>(new byte[bufferSize]);
                WebSocketReceiveResult receiveResult;
                do
                {
                    receiveResult = await webSocket.ReceiveAsync(buffer, cancelToken);

                    if (receiveResult.MessageType != WebSocketMessageType.Binary)
                        return (receiveResult, default);

                    if (ms == null && receiveResult.EndOfMessage)
                        return (receiveResult, new ArraySegment<byte>(buffer.Array, buffer.Offset, receiveResult.Count));

                    ms = ms ?? new MemoryStream();
                    ms.Write(buffer.Array, buffer.Offset, receiveResult.Count);
                } while (!receiveResult.EndOfMessage);
                
                ms.Seek(0, SeekOrigin.Begin);
                // ToArray copies the bytes, so the segment stays valid after the stream is
                // disposed in finally.
                return (receiveResult, new ArraySegment<byte>(ms.ToArray()));
            }
            finally
            {
                ms?.Dispose();
            }
        }

        public static async Task<(WebSocketReceiveResult, string)> ReceiveStringMessageAsync(this WebSocket webSocket, Encoding encoding = default, CancellationToken cancelToken = default, int bufferSize = BUFFER_SIZE)
        {
            MemoryStream ms = null;
            // A null encoding means UTF-8.
            encoding = encoding ?? Encoding.UTF8;

            try
            {
                var buffer = new ArraySegment<byte>(new byte[bufferSize]);
                WebSocketReceiveResult receiveResult;
                do
                {
                    receiveResult = await webSocket.ReceiveAsync(buffer, cancelToken);

                    if (receiveResult.MessageType != WebSocketMessageType.Text)
                        return (receiveResult, null);

                    if (ms == null && receiveResult.EndOfMessage)
                        return (receiveResult, encoding.GetString(buffer.Array, buffer.Offset, receiveResult.Count));

                    ms = ms ?? new MemoryStream();
                    ms.Write(buffer.Array, buffer.Offset, receiveResult.Count);
                } while (!receiveResult.EndOfMessage);

                ms.Seek(0, SeekOrigin.Begin);
                return (receiveResult, encoding.GetString(ms.ToArray()));
            }
            finally
            {
                ms?.Dispose();
            }
        }
    }
}
