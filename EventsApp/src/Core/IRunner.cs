/*
 * Disposable unit of work run with a timeout cancellation token, exposing its Task and a settable
 * CancellationToken.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace EventsApp.Core
{
    public interface IRunner : IDisposable
    {
        Task Run(CancellationToken timeoutCancellationToken);

        CancellationToken CancellationToken { get; set; }

        Task Task { get; }
    }

    public interface IRunner<TResult> : IRunner
    {
        /// <summary>
        /// The new modifier hides the base Task with a typed one.
        /// </summary>
        new Task<TResult> Task { get; }
    }
}
