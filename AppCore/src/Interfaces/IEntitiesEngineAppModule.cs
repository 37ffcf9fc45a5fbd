/*
 * An entities engine offered as a module that also hands out a volatile working copy, synchronizes
 * and reports whether sync or updates are due.
 */
using System.Threading;
using System.Threading.Tasks;
using SharedCore.Interfaces;

namespace AppCore.Interfaces
{
    public interface IEntitiesEngineAppModule : IAppModule, IEntitiesEngine
    {
        IVolatileEntitiesEngine AsVolatile();

        Task<EEActionResult> Sync(CancellationToken ct = default(CancellationToken));

        Task<bool> SyncNeeded();

        Task<bool> UpdatesAvailable();
    }
}
