using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using System;
using System.Linq;

namespace Remoting
{
    //This is basically a ConcurrentHashSet but it should be okay because we're not really getting/modifying the dictionary kv pairs
    /// <summary>
    /// Allows adding/removing event handlers. Subsequent subscribes/unsubscribes will attempt to add/remove the handlers to this collection, and each time, it is checked
    /// to see if we should do a serverside unsubscribe if it is empty, or serverside subscribe if this was empty and something was added
    /// </summary>
    public class EventHandlers
    {
        private readonly ConcurrentDictionary<Delegate, MethodInfo> _delegates = new ConcurrentDictionary<Delegate, MethodInfo>();
        //I chose to create a seperate variable for this instead of just having a reference to a member of _delegates ocncurrentdictionary
        //because it is easier to keep track of events to server side subscribe later than having the dictionary keep track of two things. Especially since
        //TryUpdate has a chance to just fail and then I'd have to wrap a while loop around it until it works. There's definitely a better way to go about handing
        //this, especially because a lot of these operations are basically non-atomic
        bool isServerSideSubscribed;

        //This is set when the event is added to the server. Any other subscriptions will not subscribe to the server/send event subscription messages.
        //This is a special function and will not get invoked on a SubscribeEvent call. 
        public Delegate FirstCalledDelegate { get; set; }

        /// <summary>
        /// Gets the count of current event handlers, NOT on the server side but on the client side callback style, like c# events/event handlers (not rpc events)
        /// Count 0 => we are not serverside subscribed to this event and we do not have any on event subscription handlers. 
        /// Count = 0, FirstCalled != null, isServerSideSubscribed => we are calling subscribe/unsubscribe on the same thread, and some race condition/interference has occurred
        /// Count > 0, FirstCalled == null, isServerSideSubscribed => At least one client is subscribed, destruct and another subscription must occur for these to get removed on the server side
        /// Count = 0, FirstCalled == null, isServerSideSubscribed => We are not serverside subscribed, and this will get removed
        /// </summary>
        /// <returns></returns>
        public int GetCount() => _delegates.Count;


        /// <summary>
        /// Adds a delegate to our concurrent dictionary
        /// </summary>
        /// <param name="handler"></param>
        public void Add(Delegate handler)
        {
            _delegates.TryAdd(handler, handler.GetMethodInfo());
        }
        /// <summary>
        /// Removes a delegate from our concurrent dictionary
        /// </summary>
        /// <param name="handler"></param>
        public void Remove(Delegate handler)
        {
            _delegates.TryRemove(handler, out _);
        }

        /// <summary>
        /// Invokes FirstCalledDelegate if set and then all subscribed event handlers asynchrnously
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public async Task InvokeAsync(params object[] args)
        {
            if (FirstCalledDelegate != null)
            {            
                if (FirstCalledDelegate.DynamicInvoke(args) is Task firstTask)
                {
                    await firstTask.ConfigureAwait(false);
                }
            }
            foreach (var handlers in _delegates)
            {
                if (handlers.Value?.Invoke(handlers.Key.Target, args) is Task task)
                {
                    await task.ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Checks if all event handlers have been removed.
        /// </summary>
        /// <returns></returns>
        public bool ShouldUnsubscribe() // used to subscribe/unsubscribe client rpc events, NOT c# events.
        {
            return _delegates.IsEmpty && FirstCalledDelegate == null && isServerSideSubscribed;
        }
        /// <summary>
        /// Checks if event handlers have been added. Furthermore, if we are serverside subscribed but this is false, that means there was a raice condition and that the unsubscribe
        /// occurred but actually another subscribe occurred meanwhile. adding delegates to the concurrent dictionary list is faster than the relative perf hit of the unsubscribe/subscribe
        /// event on the server
        /// </summary>
        /// <returns></returns>
        public bool ShouldSubscribe()
        {
            return (!_delegates.IsEmpty || FirstCalledDelegate != null) && !isServerSideSubscribed;
        }

        /// <summary>
        /// Only used by the wrapper implementation that auto updates the isserverside subscribed.
        /// </summary>
        public void SetUnsubscribed()
        {
            isServerSideSubscribed = false;
        }
        /// <summary>
        /// Only used by the wrapper implementation that auto updates the isserverside subscribed
        /// </summary>
        public void SetSubscribed()
        {
            isServerSideSubscribed = true;
        }
    }


    /// <summary>
    /// A concurrent dictionary that allows multiple threads to be ran simultaneously, as opposed to using C# locks.
    /// Necessary if a long running event handler must be running at the same time as multiple subscriptions and unsubscriptions are coming in
    /// </summary>
    public class EventCallbackMap : ConcurrentDictionary<string, EventHandlers>
    {
        public int GetCount(string eventName)
        {
            int currCount = 0;
            if(TryGetValue(eventName, out var handlers))
            {
                currCount = handlers.GetCount();
                if (handlers.FirstCalledDelegate != null)
                    ++currCount;
            }
            return currCount;
        }

        public void Add(string eventName, Delegate handler)
        {
            GetOrAdd(eventName, (s) => new EventHandlers()).Add(handler);
        }

        /// <summary>
        /// If a delegate is passed in, it throws an exception if FirstCalledDelegate is already set,
        /// However, if ResetFirstCalled is passed in, it does not throw an exception
        /// </summary>
        /// <param name="eventName"></param>
        /// <param name="handler"></param>
        public void SetFirstCalled(string eventName, Delegate handler)
        {
            var handlers = GetOrAdd(eventName, (s) => new EventHandlers());
            if (handlers.FirstCalledDelegate != null &&
                handler != null)
                throw new Exception("First event handler already subscribed for event " + eventName);
            handlers.FirstCalledDelegate = handler;
        }

        public void Remove(string eventName, Delegate handler)
        {
            if (TryGetValue(eventName, out var handlers))
            {
                handlers.Remove(handler);
            }
        }

        public async Task InvokeAsync(string eventName, params object[] args)
        {
            try
            {
                if (TryGetValue(eventName, out var handler))
                {
                    await handler.InvokeAsync(args);
                }
            }
            catch (TargetInvocationException e)
            {
                if (e.InnerException != null)
                {
                    throw e.InnerException;
                }
            }
        }
    }
}
