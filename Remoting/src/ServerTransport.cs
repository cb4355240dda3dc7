/*
 * Picks the API version a client and this server will both use. The result is 0, with an error
 * text, when the remoting versions differ or the API ranges don't overlap.
 */
using Remoting;


namespace Remoting
{
    public class ServerTransport
    {
        public APIInfo APIInfo;

        protected HandshakeResponse NegotiateHandshake(HandshakeRequest handshake)
        {
            var reply = new HandshakeResponse();
            reply.NegotiatedAPI = 0;
            if (handshake.RemotingVersion == Globals.RemotingVersion)
            {
                int clientAPIVersion = handshake.APIVersion;
                int clientLowestAPIVersion = handshake.LowestAPIVersion;
                // With server API 5 and lowest 3: client 5 gets 5; client 7 with lowest 4 gets 5;
                // client 7 with lowest 6 gets 0; client 4 gets 4; client 2 gets 0.
                if (clientAPIVersion == APIInfo.APIVersion)
                {
                    reply.NegotiatedAPI = APIInfo.APIVersion;
                }
                else if (clientAPIVersion > APIInfo.APIVersion)
                {
                    if (APIInfo.APIVersion >= clientLowestAPIVersion)
                        reply.NegotiatedAPI = APIInfo.APIVersion;
                }
                else if (clientAPIVersion < APIInfo.APIVersion)
                {
                    if (clientAPIVersion >= APIInfo.LowestAPIVersion)
                        reply.NegotiatedAPI = clientAPIVersion;
                }
            }
            if (reply.NegotiatedAPI == 0)
            {
                reply.Error = "Client/Server versions are incompatible";
            }
            return reply;
        }
    }
}
