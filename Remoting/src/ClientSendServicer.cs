using System;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace Remoting
{
    /// <summary>
    /// Writes one client's outgoing frames in order: the directive byte, the body length, then the body
    /// </summary>
    internal partial class ClientSendServicer
    {
        const int HEADER_SIZE = 5;

        async Task Servicer()
        {
            try
            {
                CancellationToken token = _cancellationToken.Token;
                while (!token.IsCancellationRequested)
                {
                    ServerOutBoxItem item = await _outbox.ReceiveAsync(token).ConfigureAwait(false);
                    //a null body is the server's request for the client's version information
                    byte[] bytes = item.Bytes ?? new byte[0];
                    try
                    {
                        byte[] header = new byte[HEADER_SIZE];
                        header[0] = (byte)item.Directive;
                        BitConverter.GetBytes(bytes.Length).CopyTo(header, 1);
                        await item.Client.Stream.WriteAsync(header, 0, HEADER_SIZE, token).ConfigureAwait(false);
                        await item.Client.Stream.WriteAsync(bytes, 0, bytes.Length, token).ConfigureAwait(false);
                        _fireSocketEvent(SocketEventType.Sent, null, bytes.Length, _outbox.Count);
                    }
                    catch (Exception ex) when (!token.IsCancellationRequested)
                    {
                        _contextException?.Invoke(this, ex);
                        if (item.Client != null)
                            _removeClient(item.Client);
                    }
                }
            }
            catch (OperationCanceledException) // Stop was called
            { }
            catch (ObjectDisposedException) // Stop was called before the servicer started
            { }
            catch (InvalidOperationException) // the outbox was completed
            { }
        }
    }
}
