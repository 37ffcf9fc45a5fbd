/*
 * Provides the language list and per-language translations from fetched content files. It
 * refreshes the "/languages/" files from the server only when they are newer than the local cached
 * copies. Both readers return empty collections on any read or parse failure.
 */
using AppCore;
using AppCore.Interfaces;
using AppCore.Logging;
using EventsApp.Core.Interfaces;
using EventsApp.Core.Models;
using Newtonsoft.Json;
using Plugin.Connectivity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace EventsApp.Core
{
    public class DownloadLanguagesModule : IDownloadLanguages
    {
        private const string LANGUAGES_DATE_KEY = "date_";
        private readonly IRestAppModule rest;
        private readonly IAppContentModule contents;
        private readonly IPersistenceAppModule persistence;
        private readonly ILocalStorageAppModule storage;
        public IAppCoreContext Context { get; set; }
        /// <summary>
        /// Time of the last successful refresh, used to skip further refreshes for 180 seconds.
        /// </summary>
        private DateTime lastDownloadedTs = DateTime.MinValue;
        private ILog logger  = LogProvider.For<DownloadLanguagesModule>();


        public DownloadLanguagesModule(IAppCoreContext context,
            IRestAppModule rest,
            IAppContentModule contents,
            IPersistenceAppModule persModule,
            ILocalStorageAppModule storage)
        {
            Context = context;
            this.rest = rest;
            this.contents = contents;
            this.persistence = persModule;
            this.storage = storage;
        }

        public async Task<List<LanguageChannel>> GetLanguagesList()
        {
            var exists = contents.IsFetched("/languages/languages.json");
            if (!exists)
            {
                // A missing list triggers a refresh; when offline this returns false and an empty
                // list is returned.
                exists = await DownloadLanguageIfNeeded();
            }
            try
            {
                if (exists)
                {
                    var content = await contents.ReadAllText("/languages/languages.json");
                    return JsonConvert.DeserializeObject<List<LanguageChannel>>(content);
                }
                return new List<LanguageChannel>();
            }
            catch (Exception)
            {
                return new List<LanguageChannel>();
            }
        }


        public async Task<Dictionary<string, string>> ReadLanguage(string language)
        {
            try
            {
                var content = await contents.ReadAllText($"/languages/{language}.json");
                // Translations are turned into a key/value map; duplicate keys throw and end up as
                // an empty dictionary.
                return JsonConvert.DeserializeObject<IEnumerable<Translation>>(content).ToDictionary(i => i.Key, i => i.Value);
            }
            catch (Exception)
            {
                return new Dictionary<string, string>();
            }
        }


        public async Task<bool> DownloadLanguageIfNeeded()
        {
            if (!CrossConnectivity.Current.IsConnected)
            {
                return false;
            }

            // Example: after a refresh at 10:00:00, calls before 10:03:00 return true without
            // contacting the server.
            if (lastDownloadedTs + TimeSpan.FromSeconds(180) > DateTime.Now)
            {
                return true;
            }

            try
            {
                // Lists every content file whose key matches the languages folder pattern.
                var files = await contents.List("^/languages/.*$");

                var outdated = files
                   .Where(file =>
                   {
                       var localLastModified = storage.GetLastModifiedTimeUtc(StorageType.Cache,
                           contents.GetLocalStoragePath(file.FileKey));
                       // A file is outdated when the server's last-modified time, converted to
                       // UTC, is later than the local cached copy's UTC time.
                       var isMoreRecent = localLastModified < file.LastModified.ToUniversalTime();
                       return isMoreRecent;
                   })
                   .Select(file => file.FileKey).ToArray();


                if (outdated.Any())
                {
                    await contents.Fetch(outdated);
                }
                // The timestamp is set only when listing and fetching both succeed, so a failure
                // is retried on the next call.
                lastDownloadedTs = DateTime.Now;
            }
            catch (Exception ex)
            {
                logger.Error($"DownloadLanguageIfNeeded:" + ex.ToString());
            }
            // True is returned even after a logged failure, so callers then read whatever is
            // stored locally.
            return true;
        }
    }
}
