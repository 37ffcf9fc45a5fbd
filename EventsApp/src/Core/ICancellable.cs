using System;
using System.Threading;

namespace EventsApp.Core
{
    /// <summary>
    /// Work that a token can cancel (the runners of Runner.cs).
    /// </summary>
    public interface ICancellable : IDisposable
    {
        CancellationToken CancellationToken { get; set; }
    }
}
