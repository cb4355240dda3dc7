using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MagHubShared.ClientConnection
{
    /// <summary>
    /// Lets callers wait for a message that passes through the inbox
    /// </summary>
    public class BufferBlockInjector
    {
        private abstract class Waiter
        {
            public bool PeekOnly;
            public abstract bool Fits(object message);
            public abstract void Release(object message);
        }

        private class Waiter<T> : Waiter
        {
            public Func<T, bool> Predicate;
            public readonly TaskCompletionSource<T> Completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);

            public override bool Fits(object message) => message is T typed && (Predicate == null || Predicate(typed));
            public override void Release(object message) => Completion.TrySetResult((T)message);
        }

        private readonly List<Waiter> _waiters = new List<Waiter>();

        /// <summary>
        /// Completes with the next message of type T that the predicate accepts. A peek-only waiter
        /// sees the message without handling it.
        /// </summary>
        public Task<T> WaitForResponse<T>(Func<T, bool> predicate, bool peekOnly, CancellationToken cancellationToken)
        {
            var waiter = new Waiter<T> { Predicate = predicate, PeekOnly = peekOnly };
            lock (_waiters)
                _waiters.Add(waiter);
            if (cancellationToken.CanBeCanceled)
            {
                cancellationToken.Register(() =>
                {
                    lock (_waiters)
                        _waiters.Remove(waiter);
                    waiter.Completion.TrySetCanceled(cancellationToken);
                });
            }
            return waiter.Completion.Task;
        }

        /// <summary>
        /// Completes every waiter that the message fits; true when one that is not peek-only took it
        /// </summary>
        public bool ReleaseAwaitersAndPossiblyHandle(object message)
        {
            List<Waiter> fitting;
            lock (_waiters)
            {
                fitting = _waiters.Where(w => w.Fits(message)).ToList();
                _waiters.RemoveAll(fitting.Contains);
            }
            foreach (Waiter waiter in fitting)
                waiter.Release(message);
            return fitting.Any(w => !w.PeekOnly);
        }
    }
}
