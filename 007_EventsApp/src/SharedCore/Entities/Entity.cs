using SQLite;

namespace SharedCore.Entities
{
    /// <summary>
    /// Base of the stored entities: the correlation id is the key.
    /// </summary>
    public abstract class Entity
    {
        [PrimaryKey]
        public string CorrelationId { get; set; }
    }
}
