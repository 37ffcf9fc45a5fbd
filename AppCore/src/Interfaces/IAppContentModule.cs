/*
 * Contract for content addressed by string keys, which can be fetched into local files, opened as
 * streams, stored, listed by a regular expression and deleted. ContentResponse reports success and
 * any exception, and Document pairs a key with its last change time.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace AppCore.Interfaces
{
    public interface IAppContentModule : IAppModule
    {
        Task<ContentResponse> Delete(string key);

        Task<ContentResponse> Fetch(string[] keys, IProgress<float> progress = null);

        string GetLocalPath(string key);

        bool IsFetched(string key);

        Task<Document[]> List(string regex);

        Task<Stream> Open(string key, bool fetchIfNotExists = true, IProgress<float> progress = null);

        Task<ContentResponse> Store(string key, Stream stream);

        Task<bool> CleanLocal(string key = "*");

        string GetLocalStoragePath(string key);
    }

    public class ContentResponse
    {
        public bool Success { get; set; }

        public Exception Exception { get; set; }
    }

    public class Document
    {
        public string FileKey { get; set; }

        public DateTime LastModified { get; set; }
    }

    public class ContentAddOperationResult
    {
        public DateTime? LastModified { get; set; }
    }
}
