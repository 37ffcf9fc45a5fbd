/*
 * Maps each storage type to a fixed subfolder of one root folder and does the file operations with
 * System.IO synchronously, wrapping results in completed tasks. Every method goes through
 * GetAbsoluteFullPath, so the root chosen in the constructor and the folder table decide where all
 * files land.
 */
using AppCore.Interfaces;
using System;
using System.IO;
using System.Threading.Tasks;

namespace AppCore.XamAnd.Implementations
{
    /// <summary>
    /// Files under &lt;base&gt;/&lt;subdirectory&gt;/&lt;folder of the storage type&gt;. The base folder is the
    /// EVENTSAPP_DATA_DIR setting (default: EventsApp in the user's local application data), the
    /// subdirectory the context item "localstorageappmodule.subdirectory" (default "appcore").
    /// </summary>
    public class LocalStorageAppModule : ILocalStorageAppModule
    {
        public const string SubdirectoryItemName = "localstorageappmodule.subdirectory";

        /// <summary>
        /// Fixed at construction; later changes to the setting or the context item are not picked
        /// up.
        /// </summary>
        readonly string _root;

        public IAppCoreContext Context { get; set; }

        public LocalStorageAppModule(IAppCoreContext context)
        {
            var baseFolder = Environment.GetEnvironmentVariable("EVENTSAPP_DATA_DIR");
            if (string.IsNullOrEmpty(baseFolder))
                baseFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "EventsApp");
            // The context may be null, and an item that is empty or not a string falls back to
            // appcore.
            var sub = context?.GetItem(SubdirectoryItemName) as string;
            _root = Path.Combine(baseFolder, string.IsNullOrEmpty(sub) ? "appcore" : sub);
            Context = context;
        }

        static string folderOf(StorageType storage)
        {
            switch (storage)
            {
                case StorageType.Documents: return "documents";
                // The HTML pages find the cached contents under the private folder's "webcache".
                case StorageType.Cache: return Path.Combine("private", "webcache");
                case StorageType.AppInternalPrivateFolder: return "private";
                case StorageType.File: return "files";
                case StorageType.LocalCache: return "localcache";
                default: throw new ArgumentOutOfRangeException(nameof(storage));
            }
        }

        public string GetAbsoluteFullPath(StorageType storage, string path)
        {
            // Leading slashes are trimmed because Path.Combine drops everything before a rooted
            // part. With root R, Documents and /a/b.txt this gives R/documents/a/b.txt, and a null
            // path gives the folder itself.
            return Path.Combine(_root, folderOf(storage), (path ?? "").TrimStart('/', '\\'));
        }

        public bool Exists(StorageType storage, string path)
        {
            return File.Exists(GetAbsoluteFullPath(storage, path));
        }

        public Task<bool> Delete(StorageType storage, string path)
        {
            var full = GetAbsoluteFullPath(storage, path);
            // A missing file gives false instead of an exception.
            if (!File.Exists(full))
                return Task.FromResult(false);
            File.Delete(full);
            return Task.FromResult(true);
        }

        public DateTime GetLastModifiedTimeUtc(StorageType storage, string path)
        {
            return File.GetLastWriteTimeUtc(GetAbsoluteFullPath(storage, path));
        }

        public void SetLastModifiedTimeUtc(StorageType storage, string path, DateTime lastModifiedUtc)
        {
            // Local times are converted to UTC and unspecified ones are taken as already UTC, so a
            // value read with GetLastModifiedTimeUtc can be written back unchanged.
            var utc = lastModifiedUtc.Kind == DateTimeKind.Local ? lastModifiedUtc.ToUniversalTime() : DateTime.SpecifyKind(lastModifiedUtc, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(GetAbsoluteFullPath(storage, path), utc);
        }

        public Task<Stream> OpenRead(StorageType storage, string path)
        {
            return Task.FromResult<Stream>(File.OpenRead(GetAbsoluteFullPath(storage, path)));
        }

        /// <summary>
        /// Opens for writing from the start without truncating, creating the folders as needed.
        /// </summary>
        public Task<Stream> OpenWrite(StorageType storage, string path)
        {
            var full = GetAbsoluteFullPath(storage, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            // When new content is shorter than the old file, the old bytes past its end remain
            // unless the caller sets the stream's length.
            return Task.FromResult<Stream>(File.OpenWrite(full));
        }

        public void Move(StorageType sourceStorage, string sourcePath, StorageType targetStorage, string targetPath)
        {
            var target = GetAbsoluteFullPath(targetStorage, targetPath);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // Only the target's folders are created; File.Move throws if the source is missing or
            // the target file already exists.
            File.Move(GetAbsoluteFullPath(sourceStorage, sourcePath), target);
        }
    }
}
