// Stand-in for the websocket-sharp client library, whose only served package may not be used here.
// It holds only the members that WebSocketSharpClientWrapper calls and hands the real work to
// System.Net.WebSockets.ClientWebSocket.
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WebSocketSharp
{
    public class CloseEventArgs : EventArgs
    {
        public CloseEventArgs(bool wasClean, string reason)
        {
            WasClean = wasClean;
            Reason = reason;
        }

        public bool WasClean { get; }
        public string Reason { get; }
    }

    public class ErrorEventArgs : EventArgs
    {
        public ErrorEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(bool isText, byte[] rawData)
        {
            IsText = isText;
            RawData = rawData;
        }

        public bool IsText { get; }
        public bool IsBinary => !IsText;
        public byte[] RawData { get; }
    }

    /// <summary>
    /// A WebSocket client that reports through events: OnOpen once connected, OnMessage for each whole
    /// message, OnError for a failure and OnClose, once, when the connection ends
    /// </summary>
    public class WebSocket : IDisposable
    {
        readonly Uri _url;
        readonly ClientWebSocket _socket = new ClientWebSocket();
        readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        int _closed;

        public event EventHandler OnOpen;
        public event EventHandler<CloseEventArgs> OnClose;
        public event EventHandler<ErrorEventArgs> OnError;
        public event EventHandler<MessageEventArgs> OnMessage;

        public WebSocket(string url)
        {
            _url = new Uri(url);
        }

        /// <summary>
        /// Connects in the background
        /// </summary>
        public void ConnectAsync()
        {
            Task.Run(async () =>
            {
                try
                {
                    await _socket.ConnectAsync(_url, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    Fail(ex);
                    return;
                }
                OnOpen?.Invoke(this, EventArgs.Empty);
                await ReceiveLoop();
            });
        }

        async Task ReceiveLoop()
        {
            var buffer = new byte[8192];
            try
            {
                while (true)
                {
                    using (var message = new MemoryStream())
                    {
                        WebSocketReceiveResult result;
                        do
                        {
                            result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                            if (result.MessageType == WebSocketMessageType.Close)
                            {
                                // the peer began the closing handshake: answer it
                                if (_socket.State == WebSocketState.CloseReceived)
                                    await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                                RaiseClose(true, result.CloseStatusDescription);
                                return;
                            }
                            message.Write(buffer, 0, result.Count);
                        } while (!result.EndOfMessage);
                        OnMessage?.Invoke(this, new MessageEventArgs(result.MessageType == WebSocketMessageType.Text, message.ToArray()));
                    }
                }
            }
            catch (Exception ex)
            {
                Fail(ex);
            }
        }

        /// <summary>
        /// Sends length bytes of the stream as one binary message and reports whether it was sent
        /// </summary>
        public void SendAsync(Stream stream, int length, Action<bool> completed)
        {
            var bytes = new byte[length];
            int read = 0;
            while (read < length)
                read += stream.Read(bytes, read, length - read);
            Send(bytes, WebSocketMessageType.Binary, completed);
        }

        /// <summary>
        /// Sends the string as one text message and reports whether it was sent
        /// </summary>
        public void SendAsync(string data, Action<bool> completed)
        {
            Send(Encoding.UTF8.GetBytes(data), WebSocketMessageType.Text, completed);
        }

        void Send(byte[] bytes, WebSocketMessageType type, Action<bool> completed)
        {
            Task.Run(async () =>
            {
                bool sent = false;
                await _sendLock.WaitAsync();
                try
                {
                    await _socket.SendAsync(new ArraySegment<byte>(bytes), type, true, CancellationToken.None);
                    sent = true;
                }
                catch (Exception ex)
                {
                    OnError?.Invoke(this, new ErrorEventArgs(ex.Message));
                }
                finally
                {
                    _sendLock.Release();
                }
                completed?.Invoke(sent);
            });
        }

        /// <summary>
        /// Runs the closing handshake in the background; OnClose follows when the peer answers
        /// </summary>
        public void CloseAsync(ushort code, string reason)
        {
            Task.Run(async () =>
            {
                try
                {
                    await _socket.CloseAsync((WebSocketCloseStatus)code, reason, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    Fail(ex);
                }
            });
        }

        void Fail(Exception ex)
        {
            if (Volatile.Read(ref _closed) != 0)
                return;
            OnError?.Invoke(this, new ErrorEventArgs(ex.Message));
            RaiseClose(false, ex.Message);
        }

        void RaiseClose(bool wasClean, string reason)
        {
            if (Interlocked.Exchange(ref _closed, 1) == 0)
                OnClose?.Invoke(this, new CloseEventArgs(wasClean, reason));
        }

        void IDisposable.Dispose()
        {
            _socket.Dispose();
        }
    }
}
