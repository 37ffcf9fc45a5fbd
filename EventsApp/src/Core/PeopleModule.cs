/*
 * Builds a sorted list of person cells for one or more groups, fetching each group's members
 * through a ten-minute cache backed by a REST call. Groups are fetched concurrently on the task
 * pool. They are merged into one dictionary keyed by correlation id, so a person in several groups
 * appears once. Each person is then wrapped in a cell that shares the given command and the avatar
 * manager, and the cells are ordered by surname, then name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using System.Windows.Input;
using AppCore;
using AppCore.DeferredAppContentModule;
using AppCore.Interfaces;
using Caching;
using EventsApp.API;
using EventsApp.Entities;
using Newtonsoft;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Splat;
using Xamarin.Essentials;

namespace EventsApp.Core
{
    public class PeopleModule : IAppModule
    {
        private readonly ICacheModule cache;
        private readonly DeferredAppContentModule content;
        private readonly AvatarManagerModule avatars;

        public IAppCoreContext Context { get; set; }
        public IRestAppModule rest;

        public PeopleModule(IRestAppModule rest, ICacheModule cache, ProfilesModule pm,
            DeferredAppContentModule content, AvatarManagerModule avatars)
        {
            this.content = content;
            this.avatars = avatars;
            this.rest = rest;
            this.cache = cache;
            ProfileModule = pm;
        }

        public ProfilesModule ProfileModule { get; set; }

        public async Task<IEnumerable<PersonCellModel>> GetPeopleInGroup(string[] groupId, ICommand command, string surveyId = null)
        {
            var models = new List<PersonCellModel>();
            string urlSuffix = "", keySuffix = "";
            if (!string.IsNullOrEmpty(surveyId))
            {
                urlSuffix = $"?surveyid={surveyId}";
                // The cache key uses a different suffix from the URL so each survey gets its own
                // cache entry: group "a" with survey "7" fetches /person/group/a?surveyid=7 and
                // caches under /person/group/a_s_7.
                keySuffix = $"_s_{surveyId}";
            }

            Dictionary<string, Person> result =  await Observable.ToObservable(groupId).ObserveOn(TaskPoolScheduler.Default)
                .SelectMany(g => Observable.FromAsync(async cancel =>
                {
                    string url = $"/person/group/{g}{urlSuffix}";
                    string key = $"/person/group/{g}{keySuffix}";
                    List<Person> people = await cache.Get(key, async ct =>
                    {
                        var response = await rest.Get(url);
                        return response.ContentAs<List<Person>>();
                    }).CacheOrGet(TimeSpan.FromMinutes(10));
                    return people;
                })).Aggregate(new Dictionary<string,Person>(), (set, people) =>
                    {
                        people.ForEach(p =>
                        {
                            // The first copy to arrive wins; because groups complete in any order,
                            // which group's copy is kept is not fixed.
                            if (!set.ContainsKey(p.CorrelationId))
                                set[p.CorrelationId] = p;
                        });
                        return set;
                    }).FirstOrDefaultAsync();
            models.AddRange(result.Select(kv => kv.Value).Select(p => new PersonCellModel(avatars)
                { Person = p, ItemCommand = command }));
            return
                models.OrderBy(p => p.Person.Surname)
                    .ThenBy(n => n.Person.Name).ToArray();
        }
    }
}
