/*
 * Starts work fire-and-forget, on the thread pool when no token is given; the Action overload
 * wraps synchronous work as a completed task.
 */
using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;

namespace EventsApp.Core
{
    public class FairScheduler
    {
        public void PostAtFrontAsync(Func<CancellationToken, Task> runner, CancellationToken ct = default(CancellationToken))
        {
            if(ct == default(CancellationToken))
            {
                Task.Run(()=> runner(CancellationToken.None));
                return;
            }
            // Subscribing starts runner at once; cancelling ct disposes the subscription, which
            // cancels the token Rx passed to runner.
            ct.Register(Observable.FromAsync(runner).Subscribe().Dispose);
        }
        public void PostAtFrontAsync(Action<CancellationToken> runner, CancellationToken ct = default(CancellationToken))
        {
            PostAtFrontAsync(cti => { runner(cti); return Task.FromResult(Unit.Default); }, ct);
        }
    }
}
