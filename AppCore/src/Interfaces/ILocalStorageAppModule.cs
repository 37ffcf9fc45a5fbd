/*
 * Contract for local file access per storage type: existence, delete, absolute path, last-write
 * time in UTC, read and write streams, and moves that may cross storage types.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace AppCore.Interfaces
{
    /// <summary>
    /// In LocalStorageAppModule each value has its own folder, with Cache nested inside the
    /// AppInternalPrivateFolder one.
    /// </summary>
    public enum StorageType
    {
        Documents,
        Cache,
        AppInternalPrivateFolder,
        File,
        LocalCache
    }

    /// <summary>
    /// Files addressed by a storage type and a path relative to that storage's folder.
    /// </summary>
    public interface ILocalStorageAppModule : IAppModule
    {
        bool Exists(StorageType storage, string path);

        Task<bool> Delete(StorageType storage, string path);

        string GetAbsoluteFullPath(StorageType storage, string path);

        DateTime GetLastModifiedTimeUtc(StorageType storage, string path);

        void SetLastModifiedTimeUtc(StorageType storage, string path, DateTime lastModifiedUtc);

        Task<Stream> OpenRead(StorageType storage, string path);

        Task<Stream> OpenWrite(StorageType storage, string path);

        void Move(StorageType sourceStorage, string sourcePath, StorageType targetStorage, string targetPath);
    }
}
