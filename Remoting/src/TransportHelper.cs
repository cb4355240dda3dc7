using System;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Remoting
{
    /// <summary>
    /// Common code used for processing network reads/writes
    /// </summary>
    public static class TransportHelper
    {
        /// <summary>
        /// Reads exactly count bytes from the stream into the buffer
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="buffer"></param>
        /// <param name="count"></param>
        /// <returns>count if success, or -1 for error</returns>
        public static async Task<int> ReadBytesAsync(NetworkStream stream, byte[] buffer, int count)
        {
            int offset = 0;
            int remaining = count;

            while (remaining > 0)
            {
                var read = -1;

                try
                {
                    read = await stream.ReadAsync(buffer, offset, remaining).ConfigureAwait(false);
                    if (read <= 0) // connection closed
                        return -1;
                }
                catch (ObjectDisposedException)
                {
                    return -1;
                }
                catch (InvalidOperationException)
                {
                    return -1;
                }

                remaining -= read;
                offset += read;
            }

            return count;
        }

        /// <summary>
        /// Reads exactly count bytes from the stream into the buffer
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="buffer"></param>
        /// <param name="count"></param>
        /// <returns>count if success, or -1 for error</returns>
        public static int ReadBytes(NetworkStream stream, byte[] buffer, int count)
        {
            //just calling stream.Read(bytes,0,count) and counting on it returning everything will fail on some ocasions and cause corruption
            //see the stream.read exlanation at https://msdn.microsoft.com/en-us/library/system.io.stream.read(v=vs.100).aspx

            try
            {
                int offset = 0;
                int remaining = count;

                while (remaining > 0)
                {
                    var read = stream.Read(buffer, offset, remaining);

                    if (read <= 0) // connection closed
                        return -1;

                    remaining -= read;
                    offset += read;
                }

                return count;
            }
            catch (ObjectDisposedException)
            {
                return -1;
            }
            catch (InvalidOperationException)
            {
                return -1;
            }
            catch (SocketException sockEx) when (sockEx.SocketErrorCode == SocketError.Interrupted)
            {
                //happens when the stream is closed/interrupted while blocked on reading
                return -1;
            }
            catch (System.IO.IOException ioEx) when (ioEx.InnerException is SocketException sockEx && sockEx.SocketErrorCode == SocketError.Interrupted)
            {
                //happens when the stream is closed/interrupted while blocked on reading and in another thread (not sure why, the ObjectDisposedException should also have popped)
                return -1;
            }
        }
    }
}
