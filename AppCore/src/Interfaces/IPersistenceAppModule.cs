/*
 * Key-value store of strings, with generic methods that keep whole objects under a key.
 */
namespace AppCore.Interfaces
{
    public interface IPersistenceAppModule : IAppModule
    {
        string Get(string key);

        void Set(string key, string value);

        T GetObject<T>(string key);

        void SetObject<T>(string key, T value);
    }
}
