/*
 * Maps content keys to hashed files in a local cache directory and keeps them in step with a REST
 * contents endpoint. Each key is first normalized to a single leading slash. It is then hashed
 * into a file name kept under the directory read from the context item. Downloads, existence
 * checks, reads and deletes all use that same mapping, so they all find the same cached copy.
 * Downloads go through a DownloadService whose DataRepository writes each file to a .tmp sibling
 * and moves it into place on commit.
 */
using AppCore.Interfaces;
using AppCore.Logging;
using CYTERIA;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace AppCore.AppContentModule
{
    public class AppContentModule : IAppContentModule, IAppModule
    {
        /// <summary>
        /// Context item key whose value must be a non-empty string naming the cache directory, or
        /// construction throws ArgumentException.
        /// </summary>
        public const string FileSystemPathItemName = "AppContentModule.FileSystemPath";
        const string ContentsSubUrl = "/contents/";
        private ILocalStorageAppModule _localStorage;
        private IJsonSerializer _serializer;
        private IRestAppModule _rest;
        private StorageType _storageType = StorageType.Cache;
        private string storedDirectory;
        private DownloadService _ds;
        private ILog logger = LogProvider.For<AppContentModule>();

        public IAppCoreContext Context { get; set; }

        public AppContentModule(IAppCoreContext context, ILocalStorageAppModule localStorage
            , IJsonSerializer serializer
            , IRestAppModule restAppModule
            )
        {
            storedDirectory = context.GetItem(FileSystemPathItemName) as string;
            if (string.IsNullOrEmpty(storedDirectory))
            {
                throw new ArgumentException("non è stato specificato l'item nel context " + FileSystemPathItemName);
            }
            // The repository resolves every download name under storedDirectory, so Fetch's hashed
            // names land exactly where GetRelativePathForKey later looks.
            _ds = new DownloadService(new DataRepository(localStorage, storedDirectory), 4);

            // The lambda reads the Context property, which is only assigned further down; it works
            // because the factory is invoked later, not during construction.
            _ds.MessageHandlerFactory = () =>
                Context.ResolveModule<IHttpClientHandlerFactory>().Create(Context, this);

            // Uses the captured constructor argument, so every download request is authenticated
            // by the context's IAppAuthModule.
            _ds.PrepareRequest = (r) =>
            {
                var auth = context.ResolveModule<IAppAuthModule>();
                auth.AuthenticateRequest(r);
            };
            _ds.LogListener = (a, x) => logger.Info(a + ": " + x);

            this.Context = context;
            this._localStorage = localStorage;
            this._serializer = serializer;
            this._rest = restAppModule;
        }


        /// <summary>
        /// Removes the cached copy first, then the remote one; the result reflects only the REST
        /// delete.
        /// </summary>
        public async Task<ContentResponse> Delete(string key)
        {
            key = fixKey(key);
            await this._localStorage.Delete(StorageType.Cache, GetRelativePathForKey(key));
            var resp = await _rest.Delete(ContentUrl(key));
            return new ContentResponse()
            {
                Success = resp.Success
            };
        }

        /// <summary>
        /// Each key is normalized, hashed into a cache file name and queued with its content URL,
        /// so "a.pdf" and "/a.pdf" produce the same job target.
        /// </summary>
        public async Task<ContentResponse> Fetch(string[] keys, IProgress<float> progress = null)
        {
            var jobs = new List<DownloadService.DownloadJob>();
            foreach (string key in keys)
            {
                var k = fixKey(key);
                var fileName = GetFileNameForKey(k);
                var path = ContentUrl(k);
                jobs.Add(_ds.PushDownload(path, fileName));
            }

            var collection = jobs.AsCollection();

            // A job counts as finished once its status is neither Idle nor Started, so failed
            // jobs count too.
            Func<float> countCompleted = () => 
                jobs.Where(j => j.Status != DownloadService.DownloadJobStatus.Idle
                && j.Status != DownloadService.DownloadJobStatus.Started).Count();

            // With a progress sink, the loop polls every 300 ms instead of awaiting; with 3 of 4
            // jobs finished it reports 0.75.
            if (progress != null)
            {
                while (collection.AllTerminated == false)
                {
                    await Task.Delay(300);
                    var done = countCompleted();
                    progress?.Report(done / jobs.Count);
                }
            }
            else
            {
                await Task.WhenAll(collection.Select(j => j.Task).ToArray());
            }

            // An empty key list succeeds; otherwise success needs at least one completed job, not
            // all of them.
            return new ContentResponse()
            {
                Success = collection.Count() == 0 || jobs.Any(j => j.Status == DownloadService.DownloadJobStatus.Completed)
            };
        }


        /// <summary>
        /// The DownloadService parameter shadows the field, so the caller chooses which service
        /// runs the download.
        /// </summary>
        public async Task<string> DownloadFileFromUrl(
            DownloadService _ds,
            string url
            , string filePath
            , IObserver<double> obs = null
            )
        {
            // An existing file at filePath skips the download entirely, and the same path is
            // returned either way.
            if (!this._localStorage.Exists(_storageType, filePath))
            {
                var job = _ds.PushDownload(url, filePath, skipCache: true);
                obs?.OnNext(0);
                // The subscription is disposed once the job task finishes, so the observer gets no
                // events after the final OnNext(1).
                using (job.Subscribe(obs))
                {
                    await job.Task;
                }

                obs?.OnNext(1);

            }

            return filePath;
        }

        /// <summary>
        /// Returns an absolute path, unlike GetLocalStoragePath, which returns the path relative to
        /// the storage root.
        /// </summary>
        public string GetLocalPath(string key)
        {
            key = fixKey(key);
            return this._localStorage.GetAbsoluteFullPath(_storageType, GetRelativePathForKey(key));
        }

        public bool IsFetched(string key)
        {
            key = fixKey(key);
            return this._localStorage.Exists(_storageType, GetRelativePathForKey(key));
        }
        public async Task<Document[]> List(string regex)
        {
            var resp = new Document[0];
            // The pattern is URL-encoded into the q parameter; a failed request yields an empty
            // array rather than null.
            var fetched = await _rest.Get(ContentsEntryPoint() + "list/?q=" + WebUtility.UrlEncode(regex));
            if (fetched.Success)
            {
                var kk = _serializer.Deserialize<Document[]>(fetched.Content);
                resp = kk;
            }

            return resp;
        }

        public async Task<Stream> Open(string key, bool fetchIfNotExists = true, IProgress<float> progress = null)
        {
            key = fixKey(key);
            progress?.Report(0);
            // Both conditions are evaluated; a download happens only when the file is missing and
            // fetching is allowed.
            if (!this._localStorage.Exists(_storageType, GetRelativePathForKey(key))
                & fetchIfNotExists)
            {
                var fetch = await Fetch(new string[] { key }, progress);
                if (fetch.Success)
                {
                    progress?.Report(1);
                }
                else
                {
                    logger.Error(() => "non è stato possibile eseguire il download per: " + key);
                }
            }

            // The second check covers both a failed fetch and fetchIfNotExists being false;
            // callers get null rather than an exception.
            if (!this._localStorage.Exists(_storageType, GetRelativePathForKey(key)))
            {
                logger.Warn(() => "il file " + key + " non è stato ancora scaricato");
                return null;
            }

            return await this._localStorage.OpenRead(_storageType, GetRelativePathForKey(key));
        }

        public async Task<ContentResponse> Store(string key, Stream stream)
        {
            key = fixKey(key);
            // Validation runs on the normalized key and sits outside the try, so an invalid key
            // throws instead of returning a failed response.
            if (!Const.ValidFileKeyRegex.IsMatch(key))
            {
                throw new InvalidDataException("la key deve rispettare la seguente regex: " + Const.ValidFileKeyRegex.ToString());
            }

            logger.Trace(() => "Store: elimino " + key);
            await this._localStorage.Delete(_storageType, GetRelativePathForKey(key));


            try
            {
                RestResponse response = null;
                ContentAddOperationResult result = null;
                using (Stream localCopy = await this._localStorage.OpenWrite(_storageType, GetRelativePathForKey(key)))
                {
                    logger.Trace(() => "Store: salvo in locale " + key);
                    // The upload starts while the local write stream is still open.
                    await stream.CopyToAsync(localCopy);
                    // Rewinds the source after copying so the upload sends the whole content; this
                    // requires a seekable stream, and a Seek failure is caught below as a failed
                    // response.
                    stream.Seek(0, SeekOrigin.Begin);
                    logger.Trace(() => "Store: post " + key);
                    // The server path drops the leading slash: "/docs/a.pdf" posts to the contents
                    // entry point plus "docs/a.pdf", with file name "a.pdf".
                    response = await _rest.PostFile(ContentsEntryPoint() + key.TrimStart('/'), Path.GetFileName(key), stream);
                    if (!response.Success)
                    {
                        logger.ErrorException($"Store: post {key} failed  with status code: {response.StatusCode}", response.Exception);
                    }
                    else
                    {
                        result = response.ContentAs<ContentAddOperationResult>();
                        logger.Trace(() => $"Store: post {key} result with status code: {response.StatusCode}");
                    }
                }

                // Runs after the local stream is disposed, giving the cached copy the server's
                // modification time.
                if (result != null && result.LastModified.HasValue)
                {
                    this._localStorage.SetLastModifiedTimeUtc(_storageType, GetRelativePathForKey(key), result.LastModified.Value);
                }



                return new ContentResponse()
                {
                    Success = response.Success,
                    Exception = response.Exception
                };
            }
            catch (Exception ex)
            {
                logger.ErrorException("Store", ex);
                return new ContentResponse()
                {
                    Success = false,
                    Exception = ex
                };
            }
        }


        public string ContentsEntryPoint()
        {
            // An entry point of "base/" or "base" both become "base/contents/".
            return Context.EntryPoint.TrimEnd('/') + ContentsSubUrl;
        }

        public string ContentUrl(string fileKey)
        {
            return ContentsEntryPoint() + fileKey.TrimStart('/');
        }

        private string GetRelativePathForKey(string key)
        {
            key = fixKey(key);
            // The result is relative to the local storage root: the storedDirectory joined with
            // the hashed name.
            return Path.Combine(this.storedDirectory,
                this.GetFileNameForKey(key));
        }

        private string GetFileNameForKey(string key)
        {
            key = fixKey(key);
            string ext = Path.GetExtension(key);
            // The extension is kept outside the hash, so "/docs/a.pdf" becomes the MD5 string of
            // "/docs/a.pdf" followed by ".pdf".
            return MD5.GetMd5String(key) + ext;
        }

        public Task<bool> CleanLocal(string key = "*")
        {
            key = fixKey(key);
            return _localStorage.Delete(StorageType.Cache, GetRelativePathForKey(key));
        }

        public string GetLocalStoragePath(string key)
        {
            return GetRelativePathForKey(key);
        }

        private string fixKey(string key)
        {
            // Trims whitespace and every leading slash, then adds exactly one: " //a.txt " becomes
            // "/a.txt". A null key throws NullReferenceException.
            return '/' + key.Trim().TrimStart('/');
        }
    }

    /// <summary>
    /// Download storage that writes into a ".tmp" file and publishes it by moving it over the final
    /// path.
    /// </summary>
    public class DataRepository : IDownloadsRepository
    {
        private ILocalStorageAppModule _localStorage;
        private string storagePath;
        private ILog logger = LogProvider.For<DataRepository>();
        private StorageType _storageType = StorageType.Cache;
        public DataRepository(ILocalStorageAppModule localStorage, string storagePath)
        {
            if (localStorage is null)
            {
                throw new ArgumentNullException(nameof(localStorage));
            }

            if (storagePath is null)
            {
                throw new ArgumentNullException(nameof(storagePath));
            }
            this.storagePath = storagePath;
            _localStorage = localStorage;
        }

        /// <summary>
        /// The storagePath parameter shadows the field; it is the name relative to the repository
        /// root.
        /// </summary>
        public void CommitFile(DateTime? lastModification, string storagePath, DownloadService.DownloadJob dj)
        {
            logger.Trace(() => $"storing file {storagePath} (lastModification: {lastModification}) result: {dj.StatusCode}");
            var tmpPath = this.GetStoredPath(storagePath + ".tmp");
            var outPath = this.GetStoredPath(storagePath);
            // Any existing target is deleted before the move, then the server's modification time
            // is applied when one is given.
            Sync.Run(async () =>
            {
                if (_localStorage.Exists(_storageType, outPath))
                {
                    await _localStorage.Delete(_storageType, outPath);
                }

                await MoveFile(tmpPath, outPath);

                if (lastModification.HasValue)
                {
                    _localStorage.SetLastModifiedTimeUtc(_storageType, outPath, lastModification.Value);
                }
            });

        }

        /// <summary>
        /// Returns null when no committed file exists.
        /// </summary>
        public DateTime? GetLastModifiedForStoragePath(string storagePath)
        {
            var filePath = this.GetStoredPath(storagePath);
            if (_localStorage.Exists(_storageType, filePath))
            {
                return _localStorage.GetLastModifiedTimeUtc(_storageType, filePath);
            }

            return null;
        }

        private Task MoveFile(string sourcePath, string outPath)
        {
            // Wraps the synchronous Move in a task so CommitFile can await it.
            return Task.Run(() =>
            {
                this._localStorage.Move(_storageType, sourcePath, _storageType, outPath);
            });

        }

        public string GetStoredPath(string filePath)
        {
            return Path.Combine(storagePath, filePath);
        }

        public Stream OpenStreamForStoragePath(
            string filePath,
            DownloadService.DownloadJob dj)
        {
            // A leftover temp file from an earlier attempt is deleted before a fresh writer is
            // opened.
            var tmpPath = this.GetStoredPath(filePath + ".tmp");
            if (_localStorage.Exists(_storageType, tmpPath))
            {
                Sync.Run(() => _localStorage.Delete(_storageType, tmpPath));
            }

            return Sync.Run(() => _localStorage.OpenWrite(_storageType, tmpPath));
        }

        /// <summary>
        /// Discards only the temp file, leaving any previously committed copy in place.
        /// </summary>
        public void UncommitFile(
            string storagePath,
            DownloadService.DownloadJob job)
        {
            logger.Trace(() => $"uncommitting file {storagePath} result: {job.StatusCode}");
            var tmpPath = this.GetStoredPath(storagePath + ".tmp");
            if (_localStorage.Exists(_storageType, tmpPath))
            {
                Sync.Run(() => _localStorage.Delete(_storageType, tmpPath));
            }
        }
    }
}
