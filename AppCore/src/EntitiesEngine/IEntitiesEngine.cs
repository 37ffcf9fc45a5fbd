/*
 * Contract for stores of entities grouped by an entity type name and keyed by CorrelationId, with
 * named relations between them. The volatile variant collects changes until Commit.
 * EntityJsonSerializer turns entities to and from JSON through the app's IJsonSerializer.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AppCore.Interfaces;
using SharedCore.Entities;

namespace SharedCore.Interfaces
{
    public enum EEActionResult
    {
        Succesful,
        Failed
    }

    public interface IEntitiesEngine
    {
        Task<T[]> GetEntities<T>(string entityType) where T : Entity;

        Task UpdateEntities(string entityType, IEnumerable<Entity> entities);

        Task DeleteEntities(string entityType, IEnumerable<string> correlationIds);

        Task SetEntityRelation(string sourceEntityType, string sourceCorrelationId, string relationName, string targetEntityType, string[] targetCorrelationIds);

        Task<EntityRelation[]> GetEntityRelations(string sourceEntityType, string sourceCorrelationId, string relationName);
    }

    public interface IVolatileEntitiesEngine : IEntitiesEngine
    {
        Task<EEActionResult> Commit();
    }

    public interface IEntityJsonSerializer
    {
        string Serialize(Entity entity);

        /// <summary>
        /// The runtime type is passed so the result is built as the concrete Entity subclass, not
        /// as a bare Entity.
        /// </summary>
        Entity Deserialize(string json, System.Type entityType);
    }

    public class EntityJsonSerializer : IEntityJsonSerializer
    {
        readonly IJsonSerializer _json;

        public EntityJsonSerializer(IJsonSerializer json)
        {
            _json = json;
        }

        public string Serialize(Entity entity)
        {
            return _json.Serialize(entity);
        }

        public Entity Deserialize(string json, System.Type entityType)
        {
            // The cast throws InvalidCastException when the serializer returns an object that is
            // not an Entity.
            return (Entity)_json.Deserialize(json, entityType);
        }
    }
}
