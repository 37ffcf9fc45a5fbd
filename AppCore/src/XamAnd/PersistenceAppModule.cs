/*
 * Keeps string values by key in one JSON dictionary file. Each Get reads the whole file and each
 * Set rewrites it, both under one static lock. GetObject and SetObject serialize an object to a
 * JSON string and store that string as the value, so objects sit inside the file as escaped JSON
 * text.
 */
using AppCore.Interfaces;
using System.Collections.Generic;
using System.IO;

namespace AppCore.XamAnd.Implementations
{
    /// <summary>
    /// String values by key in one JSON file (persistence.json in the private storage folder). Every
    /// call reads or rewrites the file under one process-wide lock, so all instances agree.
    /// </summary>
    public class PersistenceAppModule : IPersistenceAppModule
    {
        /// <summary>
        /// The lock is static, so separate instances that share the path never interleave their
        /// reads and writes within this process.
        /// </summary>
        static readonly object fileLock = new object();
        readonly string _path;
        readonly NewtonsoftJsonSerializer _json = new NewtonsoftJsonSerializer();

        public IAppCoreContext Context { get; set; }

        public PersistenceAppModule(ILocalStorageAppModule storage = null)
        {
            // The file path is fixed when the object is built. Without a storage module, one is
            // made with a null argument just to resolve the path.
            _path = (storage ?? new LocalStorageAppModule(null)).GetAbsoluteFullPath(StorageType.AppInternalPrivateFolder, "persistence.json");
        }

        Dictionary<string, string> read()
        {
            if (!File.Exists(_path))
                return new Dictionary<string, string>();
            // A file whose content is the JSON literal null gives an empty dictionary.
            return _json.Deserialize<Dictionary<string, string>>(File.ReadAllText(_path)) ?? new Dictionary<string, string>();
        }

        public string Get(string key)
        {
            lock (fileLock)
            {
                return read().TryGetValue(key, out var value) ? value : null;
            }
        }

        /// <summary>
        /// A null value removes the key.
        /// </summary>
        public void Set(string key, string value)
        {
            lock (fileLock)
            {
                var values = read();
                if (value == null)
                    values.Remove(key);
                else
                    values[key] = value;
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                // Writing to the .tmp file first keeps the old file whole if the write fails; it
                // is replaced only after the new content is complete.
                File.WriteAllText(_path + ".tmp", _json.Serialize(values));
                if (File.Exists(_path))
                    File.Delete(_path);
                File.Move(_path + ".tmp", _path);
            }
        }

        public T GetObject<T>(string key)
        {
            var json = Get(key);
            return json == null ? default(T) : _json.Deserialize<T>(json);
        }

        public void SetObject<T>(string key, T value)
        {
            Set(key, _json.Serialize(value));
        }
    }
}
