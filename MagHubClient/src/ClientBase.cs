using System;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using MagHubShared;

namespace MagHubClient
{
    /// <summary>
    /// What every client of the hub shares: the link's servers, in turn, and the WebSocket to reach them
    /// </summary>
    public abstract class ClientBase
    {
        private readonly Uri[] _hubServers;
        private int _currentServer;

        protected ClientBase(MagHubConfigUrl magHubConfigUrl, HttpClient httpClient)
        {
            _hubServers = magHubConfigUrl.MagHubServers;
        }

        /// <summary>
        /// The server of the link that the client uses now
        /// </summary>
        public Uri HubEndPoint => _hubServers[_currentServer];

        /// <summary>
        /// Moves on to the link's next server, after the last back to the first
        /// </summary>
        public void FailHubCurrentEndpoint()
        {
            _currentServer = (_currentServer + 1) % _hubServers.Length;
        }

        protected async Task<WebSocket> WebSocketFactory(Uri uri, CancellationToken cancellationToken)
        {
            var webSocket = new WebSocketSharpClientWrapper();
            await webSocket.ConnectAsync(uri, cancellationToken);
            return webSocket;
        }
    }
}
