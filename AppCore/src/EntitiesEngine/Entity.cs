/*
 * Plain data types for the entities engine. An entity is identified by its CorrelationId, and a
 * relation links one entity to another under a name. Relations compare by value over all five
 * fields, so they can live in hash sets.
 */
namespace SharedCore.Entities
{
    public class Entity
    {
        public string CorrelationId { get; set; }
    }

    /// <summary>
    /// One link from a source entity to a target entity under a relation name.
    /// </summary>
    public class EntityRelation
    {
        public string SourceEntityType { get; set; }
        public string SourceCorrelationId { get; set; }
        public string RelationName { get; set; }
        public string TargetEntityType { get; set; }
        public string TargetCorrelationId { get; set; }

        public override bool Equals(object obj)
        {
            var that = obj as EntityRelation;
            return that != null && that.SourceEntityType == SourceEntityType && that.SourceCorrelationId == SourceCorrelationId
                && that.RelationName == RelationName && that.TargetEntityType == TargetEntityType && that.TargetCorrelationId == TargetCorrelationId;
        }

        public override int GetHashCode()
        {
            // Both type names are left out of the hash, which is allowed because relations equal
            // under Equals still get equal hashes.
            return (SourceCorrelationId + "|" + RelationName + "|" + TargetCorrelationId).GetHashCode();
        }
    }
}

namespace EntitiesEngine
{
}
