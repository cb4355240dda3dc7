/*
 * Keeps the set of subscribed client IDs for one event, guarded by locking the list itself. Add
 * and Remove change the set, and GetInvokeList hands out a copy so callers can walk the
 * subscribers without holding the lock.
 */
using Remoting;
using System.Collections.Generic;

namespace Remoting
{
    /// <summary>
    /// Manages tracking subscribers to event and repliacting invocation of events to the listeners
    /// </summary>
    public class ClientSubscriptions
    {
        public string EventName;
        List<Subscription> _subscriptions;

        public ClientSubscriptions(string eventName)
        {
            EventName = eventName;
            _subscriptions = new List<Subscription>();
        }

        /// <summary>
        /// Adding a client that is already present does nothing, so each client ID appears at most
        /// once.
        /// </summary>
        public void Add(int clientID)
        {
            lock (_subscriptions)
            {
                Subscription sub = null;
                foreach (var s in _subscriptions)
                {
                    if (s.ClientID == clientID)
                    {
                        sub = s;
                        break;
                    }
                }
                if (sub == null)
                {
                    sub = new Subscription(clientID);
                    _subscriptions.Add(sub);
                }
            }
        }

        public void Remove(int clientID)
        {
            lock (_subscriptions)
            {
                // Removing a client that is not subscribed is harmless, since RemoveAll just
                // matches nothing.
                _subscriptions.RemoveAll(s => s.ClientID == clientID);
            }
        }

        public List<Subscription> GetInvokeList(object[] eventArgs)
        {
            lock (_subscriptions)
            {
                // This is a snapshot copy, so later Add or Remove calls do not change a list
                // already returned.
                var subs = new List<Subscription>();
                foreach (var s in _subscriptions)
                    subs.Add(s);
                return subs;
            }
        }
    }

}
