using System.Threading.Tasks;

namespace Remoting
{
    /// <summary>
    /// A structure that can help invoke a client callback, returning a promise for finality of that callback
    /// Each individual functions are for the speific arg lens to match function signatures
    /// </summary>
    public class EventCallbackHelper
    {
        EventCallbackHandler _invokedCallback;
        EventCallbackHandlerAsync _invokedCallbackAsync;
        string _eventName;

        public EventCallbackHelper(string eventName, EventCallbackHandler invokedCallback, EventCallbackHandlerAsync invokedCallbackAsync)
        {
            _eventName = eventName;
            _invokedCallback = invokedCallback;
            _invokedCallbackAsync = invokedCallbackAsync;
        }

        void InvokeCallback(params object[] args)
        {
            //this function fires in the context of the message processing thread
            _invokedCallback(_eventName, args);
        }

        public void Args0()
        {
            InvokeCallback();
        }
        public void Args1(object arg1)
        {
            InvokeCallback(arg1);
        }
        public void Args2(object arg1, object arg2)
        {
            InvokeCallback(arg1, arg2);
        }
        public void Args3(object arg1, object arg2, object arg3)
        {
            InvokeCallback(arg1, arg2, arg3);
        }
        public void Args4(object arg1, object arg2, object arg3, object arg4)
        {
            InvokeCallback(arg1, arg2, arg3, arg4);
        }

        Task InvokeCallbackAsync(params object[] args)
        {
            //this function fires in the context of the message processing thread
            return _invokedCallbackAsync(_eventName, args);
        }

        public Task Args0Async()
        {
            return InvokeCallbackAsync();
        }
        public Task Args1Async(object arg1)
        {
            return InvokeCallbackAsync(arg1);
        }
        public Task Args2Async(object arg1, object arg2)
        {
            return InvokeCallbackAsync(arg1, arg2);
        }
        public Task Args3Async(object arg1, object arg2, object arg3)
        {
            return InvokeCallbackAsync(arg1, arg2, arg3);
        }
        public Task Args4Async(object arg1, object arg2, object arg3, object arg4)
        {
            return InvokeCallbackAsync(arg1, arg2, arg3, arg4);
        }
    }
}
