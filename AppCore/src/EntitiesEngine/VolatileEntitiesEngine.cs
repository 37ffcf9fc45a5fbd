/*
 * Keeps entities and relations in memory, either alone or as a working copy over another engine.
 * Reads ask the source first, outside the lock, then apply recorded deletes and local data under
 * _lock. Writes change only the local collections and return completed tasks. CommitDelegate reads
 * the changes through the AsReadOnly methods, and Commit empties every local collection when it
 * succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SharedCore.Entities;

namespace SharedCore.Interfaces
{
    /// <summary>
    /// Entities kept in memory by type and CorrelationId, stored and handed out as copies made
    /// through the serializer. Built over a source it is a working copy: reads see the source with
    /// the local changes on top, and Commit hands the recorded changes to CommitDelegate.
    /// </summary>
    public class VolatileEntitiesEngine : IVolatileEntitiesEngine
    {
        readonly IEntitiesEngine _source;
        protected IEntityJsonSerializer serializer;
        readonly object _lock = new object();
        /// <summary>
        /// Maps an entity type name to CorrelationIds and each of those to a stored copy, so later
        /// changes to the caller's object are not seen.
        /// </summary>
        Dictionary<string, Dictionary<string, Entity>> _entities = new Dictionary<string, Dictionary<string, Entity>>();
        /// <summary>
        /// Maps an entity type name to the CorrelationIds deleted here, which are hidden from
        /// source results and replayed on commit.
        /// </summary>
        Dictionary<string, HashSet<string>> _entitiesToDelete = new Dictionary<string, HashSet<string>>();
        /// <summary>
        /// Local links are matched by EntityRelation's value equality, so adding or removing an
        /// equal instance acts on the same entry.
        /// </summary>
        HashSet<EntityRelation> _relations = new HashSet<EntityRelation>();
        HashSet<EntityRelation> _relationsToDelete = new HashSet<EntityRelation>();

        /// <summary>
        /// Receives this engine; its result decides whether Commit clears the recorded changes.
        /// </summary>
        public Func<VolatileEntitiesEngine, Task<EEActionResult>> CommitDelegate { get; set; }

        public VolatileEntitiesEngine(IEntityJsonSerializer serializer) : this(null, serializer)
        {
        }

        public VolatileEntitiesEngine(IEntitiesEngine source, IEntityJsonSerializer serializer)
        {
            _source = source;
            this.serializer = serializer;
        }

        /// <summary>
        /// A serialize-then-deserialize round trip that uses the runtime type, so subclasses keep
        /// their own fields and the stored object is detached from the caller's.
        /// </summary>
        Entity copy(Entity e)
        {
            return serializer.Deserialize(serializer.Serialize(e), e.GetType());
        }

        public async Task<T[]> GetEntities<T>(string entityType) where T : Entity
        {
            var result = new Dictionary<string, Entity>();
            // Source entities are used as returned, without a copy; a repeated CorrelationId keeps
            // the last one.
            if (_source != null)
                foreach (var e in await _source.GetEntities<T>(entityType))
                    result[e.CorrelationId] = e;
            lock (_lock)
            {
                // Deletes apply before local entities. Example: with source entities A and B, B
                // deleted, A updated and C added, the result is the local A and C.
                if (_entitiesToDelete.TryGetValue(entityType, out var deleted))
                    foreach (var id in deleted)
                        result.Remove(id);
                if (_entities.TryGetValue(entityType, out var local))
                    foreach (var e in local.Values)
                        result[e.CorrelationId] = copy(e);
            }
            // OfType drops nulls and any entity under this type name that is not a T.
            return result.Values.OfType<T>().ToArray();
        }

        public Task UpdateEntities(string entityType, IEnumerable<Entity> entities)
        {
            lock (_lock)
            {
                if (!_entities.TryGetValue(entityType, out var local))
                    _entities[entityType] = local = new Dictionary<string, Entity>();
                foreach (var e in entities)
                {
                    // CorrelationId is the dictionary key, so it must not be null; a repeated id
                    // in one batch keeps the last entity.
                    local[e.CorrelationId] = copy(e);
                    // Updating an id that was deleted earlier cancels the delete.
                    if (_entitiesToDelete.TryGetValue(entityType, out var deleted))
                        deleted.Remove(e.CorrelationId);
                }
            }
            return Task.CompletedTask;
        }

        public Task DeleteEntities(string entityType, IEnumerable<string> correlationIds)
        {
            lock (_lock)
            {
                foreach (var id in correlationIds)
                {
                    // An id that was never stored locally is still recorded as deleted when there
                    // is a source.
                    if (_entities.TryGetValue(entityType, out var local))
                        local.Remove(id);
                    // Only a working copy needs to remember deletes, to replay them on its source.
                    if (_source != null)
                    {
                        if (!_entitiesToDelete.TryGetValue(entityType, out var deleted))
                            _entitiesToDelete[entityType] = deleted = new HashSet<string>();
                        deleted.Add(id);
                    }
                }
            }
            return Task.CompletedTask;
        }

        public Task SetEntityRelation(string sourceEntityType, string sourceCorrelationId, string relationName, string targetEntityType, string[] targetCorrelationIds)
        {
            lock (_lock)
            {
                foreach (var target in targetCorrelationIds)
                {
                    var r = new EntityRelation { SourceEntityType = sourceEntityType, SourceCorrelationId = sourceCorrelationId, RelationName = relationName, TargetEntityType = targetEntityType, TargetCorrelationId = target };
                    _relations.Add(r);
                    // Setting a link that was deleted earlier cancels that delete; an empty target
                    // array changes nothing.
                    _relationsToDelete.Remove(r);
                }
            }
            return Task.CompletedTask;
        }

        public Task DeleteEntityRelation(EntityRelation relation)
        {
            lock (_lock)
            {
                _relations.Remove(relation);
                // As with entities, only a working copy remembers the delete.
                if (_source != null)
                    _relationsToDelete.Add(relation);
            }
            return Task.CompletedTask;
        }

        public async Task<EntityRelation[]> GetEntityRelations(string sourceEntityType, string sourceCorrelationId, string relationName)
        {
            var result = new HashSet<EntityRelation>();
            if (_source != null)
                result.UnionWith(await _source.GetEntityRelations(sourceEntityType, sourceCorrelationId, relationName));
            lock (_lock)
            {
                // Deleted links leave the source's answer before local links join it. No link is
                // in both local sets, since setting and deleting each remove it from the other
                // set.
                result.ExceptWith(_relationsToDelete);
                result.UnionWith(_relations.Where(r => r.SourceEntityType == sourceEntityType && r.SourceCorrelationId == sourceCorrelationId && r.RelationName == relationName));
            }
            return result.ToArray();
        }

        public IEnumerable<KeyValuePair<string, string[]>> AsReadOnlyEntitiesToDelete()
        {
            // Snapshots are copied into arrays under the lock, so CommitDelegate can enumerate
            // them while the engine keeps changing.
            lock (_lock)
                return _entitiesToDelete.Select(d => new KeyValuePair<string, string[]>(d.Key, d.Value.ToArray())).ToArray();
        }

        public IEnumerable<EntityRelation> AsReadOnlyRelationsToDelete()
        {
            lock (_lock)
                return _relationsToDelete.ToArray();
        }

        public IEnumerable<KeyValuePair<string, Entity[]>> AsReadOnlyEntities()
        {
            // The arrays hold the stored instances, not new copies, so changing them changes what
            // is later read and committed.
            lock (_lock)
                return _entities.Select(d => new KeyValuePair<string, Entity[]>(d.Key, d.Value.Values.ToArray())).ToArray();
        }

        public IEnumerable<EntityRelation> AsReadOnlyRelations()
        {
            lock (_lock)
                return _relations.ToArray();
        }

        /// <summary>
        /// Hands the recorded changes to CommitDelegate; they are cleared only when it succeeds.
        /// </summary>
        public async Task<EEActionResult> Commit()
        {
            // The delegate runs outside the lock, so changes made while it runs are also cleared
            // on success. On Failed everything stays for another Commit.
            if (CommitDelegate == null)
                throw new InvalidOperationException("Nessun CommitDelegate impostato");
            var result = await CommitDelegate(this);
            if (result == EEActionResult.Succesful)
            {
                lock (_lock)
                {
                    _entities.Clear();
                    _entitiesToDelete.Clear();
                    _relations.Clear();
                    _relationsToDelete.Clear();
                }
            }
            return result;
        }
    }
}
