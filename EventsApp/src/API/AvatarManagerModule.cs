/*
 * Resolves a local image path for a user's avatar, falling back to a placeholder file name when
 * none can be had. GetAvatar reads the first value of a shared list of user ids that have avatar
 * PNGs on the server. Listed ids go through deferredFetch, which keeps one stored fetch per user
 * and size in a concurrent dictionary. Other ids get an already downloaded local copy or the
 * placeholder. fetchAvatar downloads through the deferred content module, optionally at a given
 * size, and clears FFImageLoading's cache for the file when its write time has moved forward.
 * InvalidateAvatarsList pushes a signal into the list pipeline built in the constructor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AppCore;
using AppCore.DeferredAppContentModule;
using AppCore.Interfaces;
using static AppCore.Utils;
using FFImageLoading.Forms;

namespace EventsApp.API
{
    // Top class that manages avatars, useful to reduce server roundtrips and check, only once,
    // if a specific avatar exists on the server. If an image doesn't exist then shows the default one.
    public class AvatarManagerModule : IAppModule
    {
        /// <summary>
        /// Returned in place of a local path whenever no avatar file is available locally, or a
        /// fetch is cancelled, times out or fails.
        /// </summary>
        public const string AVATAR_PLACEHOLDER = "profile_placeholder.png";

        readonly Caching.ICacheModule cache;
        readonly DeferredAppContentModule content;

        // we want a 1-time fetch (replayed then)
        IObservable<string[]> availableAvatars = null;

        readonly IObservable<string> defaultAvatar = Observable.Return(AVATAR_PLACEHOLDER);

        /// <summary>
        /// Keyed as "userId:forSize", for example "42:64" or "42:-1", so each user and size pair
        /// gets its own stored fetch observable; nothing in this class removes entries.
        /// </summary>
        ConcurrentDictionary<string, IObservable<string>> avatarObservable = new ConcurrentDictionary<string, IObservable<string>>();
        public AvatarManagerModule(Caching.ICacheModule cache, DeferredAppContentModule content)
        {
            this.cache = cache;
            this.content = content;

            // Created before availableAvatars is built, because the pipeline below takes this
            // subject as an argument.
            this.signalAvatarRequest = new System.Reactive.Subjects.Subject<Unit>();
            // Empty id list emitted when listing throws; the predicate below treats an empty list
            // the same as a stale one.
            var defaultData = new string[] { };
            // Time of the last emitted list; it starts at construction time and is captured by
            // both the predicate and the Do below.
            var lastFetch = DateTime.Now;
            // Defer runs the listing call per subscription rather than once here. The predicate
            // given to CacheOrRetryLater is true for a null or empty list, or when the last
            // emission is over an hour old, e.g. lastFetch 10:00 and now 11:05. Each value
            // reaching Do resets lastFetch to now.
            this.availableAvatars = Observable.Defer(() =>
                this.listAvailableAvatars().Catch(Observable.Return(defaultData)))
                .CacheOrRetryLater(
                  (x) => x == null || x.Length == 0 || (lastFetch.AddHours(1) < DateTime.Now),
                  this.signalAvatarRequest).Do(_ => lastFetch = DateTime.Now);

        }

        public IAppCoreContext Context { get ; set ; }

        System.Reactive.Subjects.ISubject<Unit> signalAvatarRequest;
        /// <summary>
        /// Pushes onto the subject that the constructor passed to CacheOrRetryLater alongside the
        /// staleness predicate.
        /// </summary>
        public void InvalidateAvatarsList()
        {
            this.signalAvatarRequest.OnNext(Unit.Default);
        }

        protected IObservable<string[]> listAvailableAvatars()
        {
            // Captures the text between "avatar/" and the next dot: key "/images/avatar/abc.png"
            // gives "abc", while "/images/avatar/a.b.png" does not match and is dropped by the
            // Where below.
            var re = new Regex(@"avatar/(?<uid>[^\.]*)\.png");
            // The argument to List is a regex over file keys. A 10 second timeout or any error
            // becomes an empty document array, so this observable emits an empty id list instead
            // of failing.
            return Observable.FromAsync(() => content.List(@"/images/avatar/.*\.png"))
                .Timeout(TimeSpan.FromSeconds(10))
                .Catch<Document[], Exception>((e) => Observable.Return(new Document[] { }))
                .Select(docs => 
                docs.Select(doc => re.Match(doc.FileKey))
                .Where( m => m.Success)
                .Select(m => m.Groups["uid"].Value ).ToArray());
        }

        /// <summary>
        /// A forSize of zero or less means the unsized file. Emits one local path, or the
        /// placeholder when the download fails or the token is cancelled.
        /// </summary>
        public IObservable<string> fetchAvatar(string userId, int forSize = -1)
        {
            return Observable.FromAsync(async (ct) =>
            {
                var fileKey = $"/images/avatar/{userId}.png";
                await Task.Yield();
                // The token is cancelled when the subscription is disposed, for example by the
                // Timeout in deferredFetch; the placeholder is returned then.
                if (ct.IsCancellationRequested)
                {
                    return AVATAR_PLACEHOLDER;
                }
                var done = false;
                // Write time of the local copy before fetching; it stays null when there was no
                // local copy yet.
                DateTime? originalDate = null;

                if (forSize > 0)
                {
                    if (content.IsFetchedForSize(fileKey, forSize))
                    {
                        originalDate = File.GetLastWriteTimeUtc(content.GetLocalPathForSize(fileKey, forSize));
                    }

                    // Fetch for size
                    await content.FetchForSize(new[] { fileKey }, forSize).ConfigureAwait(false);
                    // Checks that a sized local copy now exists, whether the fetch replaced it or
                    // left an earlier copy in place.
                    done = content.IsFetchedForSize(fileKey, forSize);
                }
                else
                {
                    if (content.IsFetched(fileKey))
                    {
                        originalDate = File.GetLastWriteTimeUtc(content.GetLocalPath(fileKey));
                    }

                    // Fetch for normal size
                    await content.Fetch(new[] { fileKey });
                    done = content.IsFetched(fileKey);
                }


                if (ct.IsCancellationRequested)
                {
                    return AVATAR_PLACEHOLDER;
                }

                if (!done)
                {
                    return AVATAR_PLACEHOLDER;
                }

                var avatarPath = forSize > 0 ? content.GetLocalPathForSize(fileKey, forSize) : content.GetLocalPath(fileKey);

                var newDate = File.GetLastWriteTimeUtc(avatarPath);

                // Only a file that existed before and now has a later write time triggers
                // invalidation. A first download has a null originalDate, so there is nothing
                // cached to clear.
                if (originalDate != null && originalDate < newDate)
                {
                    // Invalidate cache...
                    await CachedImage.InvalidateCache(avatarPath, FFImageLoading.Cache.CacheType.All, true);
                }

                return avatarPath;
            }, TaskPoolScheduler.Default);
        }

        /// <summary>
        /// Makes no network call; it serves users absent from the server list, using any copy
        /// downloaded earlier at the same size.
        /// </summary>
        private IObservable<string> fetchedOrDefaultAvatar(string userId, int forSize)
        {
            var fileKey = $"/images/avatar/{userId}.png";
            if (forSize > 0)
            {
                if (content.IsFetchedForSize(fileKey, forSize))
                {
                    return Observable.Return(content.GetLocalPathForSize(fileKey, forSize));
                }
            }
            else if (content.IsFetched(fileKey))
            {
                return Observable.Return(content.GetLocalPath(fileKey));
            }

            return this.defaultAvatar;
        }
        /// <summary>
        /// Takes one list value and picks deferredFetch when the id is listed, otherwise the local
        /// or default path. Switch subscribes to that inner observable, and the last FirstAsync
        /// completes after one path. For example, list ["7"] with userId "7" fetches, while "8"
        /// yields a local copy or "profile_placeholder.png".
        /// </summary>
        public IObservable<string> GetAvatar(string userId, int forSize = -1)
        {
            return availableAvatars
                .FirstAsync()
                .Select(x => x.Contains(userId) ? deferredFetch(userId, forSize) : fetchedOrDefaultAvatar(userId, forSize))
                .Switch()
                .FirstAsync();

        }

        private IObservable<string> deferredFetch(string userId, int forSize)
        {
            return avatarObservable.GetOrAdd($"{userId}:{forSize}", (k) =>
            {
                // Defer postpones the download until subscription. The 10 second timeout or any
                // error turns into the placeholder, and the wrapped observable is stored, so later
                // calls with the same key reuse it.
                return Observable.Defer(() => fetchAvatar(userId, forSize)
                .Timeout(TimeSpan.FromSeconds(10)).Catch(this.defaultAvatar))
                .ReplayAsShouldHaveWorked(1);
            });
        }
    }
}
