/*
 * Wraps synchronous or asynchronous work into runners whose Task completes when Run finishes the
 * work or when a cancellation token fires. Each factory builds a TaskRunner, with synchronous work
 * moved to the thread pool and work without a result returning the EmptyResult placeholder. Run
 * links the runner's own token, if one was set, with the timeout token it is given.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace EventsApp.Core
{
    public interface IRunner : ICancellable
    {
        Task Task { get; }
        Task Run(CancellationToken timeoutCancellationToken);
    }

    public interface IRunner<T> : ICancellable
    {
        Task<T> Task { get; }
        Task Run(CancellationToken timeoutCancellationToken);
    }

    /// <summary>
    /// Carries no data; it lets actions reuse the generic runner machinery.
    /// </summary>
    internal struct EmptyResult
    {
    }

    public static class Runner
    {
        public static IRunner<T> Create<T>(Func<CancellationToken, T> func)
        {
            return new FuncRunner<T>(func);
        }

        public static IRunner Create(Action<CancellationToken> action)
        {
            return new FuncRunner<EmptyResult>(ct =>
            {
                action(ct);
                return Empty;
            });
        }

        public static IRunner<T> Create<T>(Func<CancellationToken, Task<T>> asyncfunc)
        {
            return new TaskRunner<T>(asyncfunc);
        }

        public static IRunner Create(Func<CancellationToken, Task> asyncAction)
        {
            return new TaskRunner<EmptyResult>(async ct =>
            {
                await asyncAction(ct);
                return Empty;
            });
        }

        private static EmptyResult Empty;

        #region FuncRunner<T>,  TaskRunner<T> 

        private class FuncRunner<T> : TaskRunner<T>
        {
            /// <summary>
            /// Task.Run moves the synchronous func onto the thread pool so Run never executes it on
            /// the caller's thread.
            /// </summary>
            public FuncRunner(Func<CancellationToken, T> func) :
                base(ct => Task.Run(() => func(ct)))
            {
            }
        }

        private class TaskRunner<T> : IRunner<T>, IRunner, IDisposable
        {
            private readonly Func<CancellationToken, Task<T>> _func;
            private readonly TaskCompletionSource<T> _task;
            private CancellationToken _cancellationToken;

            public TaskRunner(Func<CancellationToken, Task<T>> func)
            {
                _func = func;
                _task = new TaskCompletionSource<T>();
            }

            public async Task Run(CancellationToken timeoutCancellationToken)
            {
                var ct = CancellationToken;
                // A default timeout token means no timeout, so only the runner's own token is
                // used.
                if (timeoutCancellationToken != default(CancellationToken))
                    ct = CancellationTokenSource.CreateLinkedTokenSource(timeoutCancellationToken, CancellationToken)
                        .Token;

                // If either token is already cancelled the work is never started and Task ends as
                // cancelled.
                if (ct.IsCancellationRequested)
                {
                    _task.TrySetCanceled();
                    return;
                }

                try
                {
                    var result = await _func(ct);
                    // Try methods are used because the token registration may already have
                    // cancelled Task; whichever outcome comes first sticks, and a later result or
                    // exception is dropped.
                    _task.TrySetResult(result);
                }
                catch (Exception e)
                {
                    _task.TrySetException(e);
                }
            }

            public CancellationToken CancellationToken
            {
                set
                {
                    _cancellationToken = value;
                    // Cancelling this token ends Task as cancelled even while the work keeps
                    // running; setting the property again adds a further registration without
                    // removing the earlier one.
                    _cancellationToken.Register(tcs => (tcs as TaskCompletionSource<T>).TrySetCanceled(), _task);
                }
                get => _cancellationToken;
            }

            Task IRunner.Task => _task.Task;

            Task<T> IRunner<T>.Task => _task.Task;

            #region IDisposable Support

            private bool disposed;

            ~TaskRunner()
            {
                if (!disposed)
                {
                    disposed = true;
                    Dispose(false);
                }
            }

            public void Dispose()
            {
                // The disposed flag makes Dispose(bool) run at most once, whether reached from
                // Dispose or the finalizer; the base Dispose(bool) does nothing.
                if (!disposed)
                {
                    disposed = true;
                    GC.SuppressFinalize(this);
                    Dispose(true);
                }
            }

            public virtual void Dispose(bool disposing)
            {
            }

            #endregion
        }

        #endregion FuncRunner<T>,  TaskRunner<T> 
    }
}
