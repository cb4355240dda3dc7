using System;
using System.Threading.Tasks;

namespace Remoting
{

    /// <summary>
    /// WaitableMessageBase for waiting on remote results
    /// </summary>
    public abstract class WaitableMessageBase
    {
        /// <summary>
        /// message ID
        /// </summary>
        public int MessageID;

        /// <summary>
        /// signature of call 
        /// </summary>
        public string Signature { get; set; }

        /// <summary>
        /// timestamp for when constructed
        /// </summary>
        public DateTime TimeStarted { get; set; }

        /// <summary>
        /// set the result
        /// </summary>
        /// <param name="result"></param>
        public abstract void SetResult(object result);

        /// <summary>
        /// set an exception
        /// </summary>
        /// <param name="e"></param>
        public abstract void SetException(Exception e);

        /// <summary>
        /// forcefully cancel this
        /// </summary>
        public abstract void SetCancelled();

        /// <summary>
        /// are we done?
        /// </summary>
        public abstract bool IsComplete { get; }
    }

    /// <summary>
    /// WaitableMessage for waiting on remote results
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class WaitableMessage<T> : WaitableMessageBase
    {
        /// <summary>
        /// TaskCompletionSource
        /// </summary>
        public TaskCompletionSource<T> TaskCompletionSource;

        /// <summary>
        /// is the task completed
        /// </summary>
        public override bool IsComplete => TaskCompletionSource.Task.IsCompleted;

        /// <summary>
        /// Ctor
        /// </summary>
        public WaitableMessage(int messageID)
        {
            this.MessageID = messageID;
            TaskCompletionSource = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        /// <summary>
        /// Set result
        /// </summary>
        /// <param name="result"></param>
        public override void SetResult(object result)
        {
            if (TaskCompletionSource.Task.IsCompleted)
                return;

            try
            {
                TaskCompletionSource.TrySetResult((T)result);
            }
            catch (Exception ex)
            {
                TaskCompletionSource.TrySetException(ex);
            }
        }

        /// <summary>
        /// Set exception
        /// </summary>
        /// <param name="e"></param>
        public override void SetException(Exception e)
        {
            if (!TaskCompletionSource.Task.IsCompleted)
                TaskCompletionSource.TrySetException(e);
        }

        /// <summary>
        /// set cancelled
        /// </summary>
        public override void SetCancelled()
        {
            TaskCompletionSource.TrySetCanceled();
        }
    }
}
