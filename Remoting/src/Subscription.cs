/*
 * Holds one subscribed client's ID for ClientSubscriptions.
 */
namespace Remoting
{
    public class Subscription
    {
        public int ClientID;

        public Subscription(int clientID)
        {
            ClientID = clientID;
        }
    }
}
