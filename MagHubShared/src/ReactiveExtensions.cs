/*
 * Reactive Extensions helpers. DisposableMultiLink disposes several subscriptions as one, and the
 * SubscribeHandleExceptions overloads wrap observer callbacks so that an exception thrown inside a
 * callback goes to a handler instead of escaping back into the source. Two further operators,
 * marked obsolete, also route exceptions to a handler.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;

namespace MagHubShared
{
    public sealed class DisposableMultiLink : IDisposable
    {
        private readonly IEnumerable<IDisposable> _contents;
        /// <summary>
        /// Keeps the params array itself as the set of items to dispose.
        /// </summary>
        public DisposableMultiLink(params IDisposable[] items)
        {
            _contents = items;
        }
        public void Dispose()
        {
            foreach (var item in _contents)
            {
                // Null entries are skipped.
                item?.Dispose();
            }
        }
    }

    public static class RxExtensions
    {
        /// <summary>
        /// Only onNext is guarded; because no onError is given, Rx rethrows an error signalled by
        /// the source.
        /// </summary>
        public static IDisposable SubscribeHandleExceptions<T>(this IObservable<T> source, Action<T> onNext, Action<Exception> exceptionHandler)
        {
            return source.Subscribe(item => {
                try {
                    onNext(item);
                } catch (Exception e) {
                    // With a null handler, the exception is dropped.
                    if (exceptionHandler != null && e != null) {
                        exceptionHandler(e);
                    }
                }
            });
        }

        /// <summary>
        /// Forwards all three notifications to obs, with each call guarded separately by the same
        /// handler.
        /// </summary>
        public static IDisposable SubscribeHandleExceptions<T>(this IObservable<T> source, IObserver<T> obs, Action<Exception> exceptionHandler)
        {
            return source.Subscribe(item => {
                try {
                    obs.OnNext(item);
                }
                catch (Exception e) {
                    if (exceptionHandler != null && e != null) {
                        exceptionHandler(e);
                    }
                }
            }, err => {
                try {
                    obs.OnError(err);
                } catch (Exception e) {
                    if (exceptionHandler != null && e != null) {
                        exceptionHandler(e);
                    }
                }
            }, () => {
                try {
                    obs.OnCompleted();
                }
                catch (Exception e) {
                    if (exceptionHandler != null && e != null) {
                        exceptionHandler(e);
                    }
                }
            });
        }

        [Obsolete("broken doesn't work right")]
        public static IObservable<T> CatchExceptions<T>(this IObservable<T> source, Action<Exception> exceptionHandler)
        {
            // Need to create a new observable because the published source tends to terminate when
            // an exception happens.  There's probably a better way to do this than creating a whole
            // new observable, but I don't know what it is.  
            Func<IObservable<T>> createExHandlingObs = () =>
            {
                // Each call builds a published copy that forwards only OnNext and connects at
                // once, so it starts pulling from source before anyone subscribes.
                var pubObs = Observable.Create<T>(observer => {
                    return source.Subscribe(observer.OnNext);
                }).Publish();
                pubObs.Connect();
                return pubObs;
            };

            // When the sequence fails, the handler runs and a freshly connected copy takes over.
            return Observable.Catch<T, Exception>(createExHandlingObs(), ex => {
                exceptionHandler?.Invoke(ex);
                return createExHandlingObs();
            });
        }

        [Obsolete("Broken doesn't work right")]
        public static IObservable<TResult> SelectHandleExceptions<TSource, TResult>
            (this IObservable<TSource> source,
            Func<TSource, TResult> selector,
            Action<Exception> exceptionHandler)
        {
            // Each element runs the selector through Observable.Start; a failure goes to the
            // handler and yields no result, and Merge flattens the results, which may arrive in a
            // different order from the inputs.
            return
                source.Select(
                    (TSource t) =>
                        Observable.Start(() => selector(t))
                            .Catch((Exception ex) =>
                            {
                                exceptionHandler?.Invoke(ex);
                                return Observable.Empty<TResult>();
                            })).Merge();
        }
    }
}
