/*
 * Client record that also holds the TcpClient and its stream; setting TcpClient copies the
 * socket's remote endpoint into EndPoint.
 */
using System.Net;
using System.Net.Sockets;

namespace Remoting
{
    internal class BasicClientInfo : ClientInfo
    {
        TcpClient _tcpClient;
        public TcpClient TcpClient
        {
            get { return _tcpClient; }
            set { _tcpClient = value; EndPoint = value?.Client?.RemoteEndPoint; }
        }
        public NetworkStream Stream { get; set; }
    }
}
