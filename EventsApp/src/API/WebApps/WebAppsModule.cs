/*
 * Keeps locally stored web app files in step with the server. It lists documents under /webapps,
 * keeps those missing locally or modified on the server after the local file's write time, and
 * fetches them. ShouldFetch gates CheckFetch: it starts true, is cleared when an update begins,
 * and is set again if files are still stale or any step throws. FetchIfNeeded returns no task, so
 * its callers cannot await it or see its outcome.
 */
using System;
using AppCore.Interfaces;
using EventsWS;
using AppCore.Logging;
using System.Threading.Tasks;
using System.Reactive.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using AppCore;


namespace EventsApp.API.WebApps
{
    /// <summary>
    /// Handles web apps content updates
    /// </summary>
    public class WebAppsModule : IAppModule
    {
        public IAppCoreContext Context { get ; set ; }
        private readonly IAppContentModule contents;
        private readonly ILocalStorageAppModule storage;
        private readonly ILocalMachineAppModule machine;
        private readonly ILog log = LogProvider.For<WebAppsModule>();

        /// <summary>
        /// Starts true so the first CheckFetch always attempts an update; an update without
        /// connectivity leaves it unchanged.
        /// </summary>
        public bool ShouldFetch
        {
            get;
            private set;
        } = true;

        public WebAppsModule(IAppContentModule contents, ILocalStorageAppModule storage, ILocalMachineAppModule machine)
        {
            this.contents = contents;
            this.storage = storage;
            this.machine = machine;
        }

        public void SyncWebApps()
        {
        }

        // Determines it a document should be updated or not
        bool ShouldDocumentBeUpdated(Document doc)
        {   
            // A file not yet fetched is always updated, with no date comparison.
            if (!this.contents.IsFetched(doc.FileKey))
            {
                return true;
            }
            var docModTime = doc.LastModified;
            var localTime = this.storage.GetLastModifiedTimeUtc(StorageType.File, this.contents.GetLocalStoragePath(doc.FileKey));
            // Strictly newer server time triggers an update; equal times count as current.
            return (docModTime > localTime);
        }

        // Returns a list of documents to update
        public async Task<Document[]> FetchDocsToToUpdate()
        {
            // Matches keys beginning with /webapps whose remaining text contains neither "_admin"
            // nor "_public" anywhere, e.g. "/webapps/app/index.html" is kept and
            // "/webapps/app/_admin/x.js" is excluded.
            var docsWebApps = await this.contents.List(@"^/webapps/((?!_admin|_public).)*$");
            return docsWebApps.Where(ShouldDocumentBeUpdated).ToArray();
        }



        /// <summary>
        /// Fetches the missing or updated remote web app assets, if a fetch is pending.
        /// </summary>
        public async Task CheckFetch()
        {   
            if (this.ShouldFetch)
            {
                await UpdateWebAppsAsync();
            }
        }

        public async void FetchIfNeeded()
        {
            await CheckFetch();
        }

        public async Task UpdateWebAppsAsync()
        {           
            var connectivityStatus = await this.machine.CheckConnectivity();
            if (connectivityStatus != ConnectivityStatus.None)
            {
                try
                {
                    // Cleared before the listing, so a CheckFetch that arrives after this point
                    // skips a second update.
                    this.ShouldFetch = false;
                    var filesToUpdate = await FetchDocsToToUpdate();
                    log.Info($"Found {filesToUpdate.Length} files to update");
                    await this.contents.Fetch(filesToUpdate.Select(f => f.FileKey).ToArray());
                    // Rechecks the same documents after the fetch; any file still missing or older
                    // keeps the next CheckFetch pending.
                    this.ShouldFetch = filesToUpdate.Where(ShouldDocumentBeUpdated).Count() > 0;
                }
                catch (Exception e)
                {
                    this.ShouldFetch = true; // Sets to true again if something goes wrong
                    log.Error($"{nameof(UpdateWebAppsAsync)}:{e}");
                }
            }
            else
            {
                log.Info("No connection, cannot update webapps");
            }
        }



    }
}
