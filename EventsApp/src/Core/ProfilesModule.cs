/*
 * Keeps per-user profile data: it fetches and saves the current user's profile over REST, looks up
 * other people, finds locally fetched avatar images, and tracks when the user last opened each
 * button. Button access times live in an in-memory dictionary loaded from the cache when the
 * module is built and handed back to the cache on each change. Context must be set before any
 * method that reads the user identity.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using AppCore;
using Caching;
using AppCore.Interfaces;
using EventsApp.API;
using EventsApp.Entities;
using Splat;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using AppCore.DeferredAppContentModule;
using System.Collections.Generic;

namespace EventsApp.Core
{
        public class ProfilesModule : IAppModule
        {
            public ICacheModule cache;
            public IRestAppModule rest;
            public IAppCoreContext Context { get; set; }

            public DeferredAppContentModule Content { get; set; }

            public AvatarManagerModule avatars
            {
                get;
            }

            public ProfilesModule(ICacheModule cache, IRestAppModule rest, DeferredAppContentModule content, AvatarManagerModule avatars)
            {
                this.cache = cache;
                this.rest = rest;
                this.Content = content;
                this.avatars = avatars;
                // The constructor blocks until the saved button-access dictionary is read from the
                // cache, starting from an empty one when none exists.
                lastAccessBackstore =
                    Task.Run(() => cache.Get<SortedDictionary<string, DateTime>>("lastButtonAccess",
                            ct => Task.FromResult(new SortedDictionary<string, DateTime>())

                        )
                        .CacheOrGet(TimeSpan.FromDays(365))).Result;
            }

        /// <summary>
        /// Get Profile Image if already fetched.
        /// </summary>
        /// <returns>The profile image.</returns>
        /// <param name="personCorrelationId">Correlation identifier.</param>
        internal string GetProfileImagePathIfFetched(string personCorrelationId)
            {
                string url = $"/images/avatar/{personCorrelationId}.png";
                // Returns null rather than a path when the avatar for that URL has not been
                // fetched yet.
                if (!Content.IsFetched(url))
                    return null;
                var path = Content.GetLocalPath(url);
                return path;
            }

            private IDictionary<string, DateTime> lastAccessBackstore { get; set; }
            public DateTime GetLastUserAccessToButton(string buttonId)
            {
                // Keys combine user and button, such as "u1.home", so several users on one device
                // keep separate times.
                if (!lastAccessBackstore.TryGetValue(Context.UserIdentity.UserIdentifier+"."+buttonId, out var result))
                {
                    // Never accessed
                    SetLastUserAccessToButton(buttonId, DateTime.MinValue);
                    result = DateTime.UtcNow;
                }
                return result;
            }

            public bool HasUserAccessedToButtonSince(string buttonId, DateTime sinceId)
            {
                var result = GetLastUserAccessToButton(buttonId) >= sinceId;
                return result;
            }

            public void SetLastUserAccessToButton(string buttonId, DateTime dt = default(DateTime))
            {
                // default(DateTime) equals DateTime.MinValue, so calling without dt also stamps
                // the current UTC time.
                if (dt == DateTime.MinValue)
                    dt = DateTime.UtcNow;

                lastAccessBackstore[Context.UserIdentity.UserIdentifier + "." + buttonId] = dt;
                // Blocks until the cache call under the constructor's key finishes, with the
                // in-memory dictionary as its value factory.
                Task.Run(()=> cache.Get("lastButtonAccess", ct => Task.FromResult(lastAccessBackstore)).TryGet(TimeSpan.Zero)).GetAwaiter().GetResult();
            }

            public async Task<Person> GetMyProfile()
            {
                // The raw response is cached under a fixed key for two seconds and parsed into a
                // Person on each call.
                var profileResponse = await cache.Get("person_id", async ct =>
                {
                    var personResponse = await rest.Get($"person/{Context.UserIdentity.UserIdentifier}");
                    return personResponse;
                }).CacheOrGet(TimeSpan.FromSeconds(2));

                return profileResponse.ContentAs<Person>();
            }

            public async Task<bool> SaveMyProfile(Person profile)
            {
                var payload = JToken.FromObject(profile);
                var persoResponse = await rest.Put($"person/save/{Context.UserIdentity.UserIdentifier}", payload.ToString());
                return persoResponse.Success;
            }

            public async Task<Person> GetProfileByCorrelationId(string correlationId)
            {
                var personoResponse = await rest.Get($"person/{correlationId}");
                return personoResponse.ContentAs<Person>();
            }
        }
}
