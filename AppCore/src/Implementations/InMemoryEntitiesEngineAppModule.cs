/*
 * Provides an entities engine kept in memory and exposed as an app module, built on
 * VolatileEntitiesEngine with a JSON serializer wrapper. AsVolatile returns a child volatile
 * engine layered over this one. Committing the child replays its pending changes into this engine.
 * The sync methods report success and no pending work.
 */
using AppCore.Interfaces;
using SharedCore.Interfaces;
using SharedCore.Entities;
using System;
using System.Threading.Tasks;
using System.Threading;

namespace AppCore.Implementations
{
    public class InMemoryEntitiesEngineAppModule : VolatileEntitiesEngine, IEntitiesEngineAppModule
    {
        public InMemoryEntitiesEngineAppModule(IJsonSerializer serializer)
            : base(new EntityJsonSerializer(serializer))
        {
        }

        public IAppCoreContext Context { get; set; }

        public IVolatileEntitiesEngine AsVolatile()
        {
            return getVolatileEngineFor(this, serializer);
        }

        /// <summary>
        /// The commit runs in this order: entity deletions, relation deletions, entity updates,
        /// then relation sets, each awaited one at a time.
        /// </summary>
        static IVolatileEntitiesEngine getVolatileEngineFor(IEntitiesEngine source, IEntityJsonSerializer serializer)
        {
            return new VolatileEntitiesEngine(source, serializer)
            {
                CommitDelegate = async (engine) =>
                {
                    foreach (var id in engine.AsReadOnlyEntitiesToDelete())
                        await source.DeleteEntities(id.Key, id.Value);
                    foreach (var rid in engine.AsReadOnlyRelationsToDelete())
                        await (source as VolatileEntitiesEngine)?.DeleteEntityRelation(rid);
                    foreach (var entities in engine.AsReadOnlyEntities())
                        await source.UpdateEntities(entities.Key, entities.Value);
                    foreach (var r in engine.AsReadOnlyRelations())
                        await source.SetEntityRelation(r.SourceEntityType, r.SourceCorrelationId, r.RelationName, r.TargetEntityType, new string[] { r.TargetCorrelationId });
                    return EEActionResult.Succesful;
                }
            };
        }

        /// <summary>
        /// There is no remote store to sync with, so this completes at once as successful.
        /// </summary>
        public Task<EEActionResult> Sync(CancellationToken ct = default(CancellationToken))
        {
            return Task.FromResult(EEActionResult.Succesful);
        }

        public Task<bool> SyncNeeded()
        {
            return Task.FromResult(false);
        }

        public Task<bool> UpdatesAvailable()
        {
            return Task.FromResult(false);
        }
    }
}
