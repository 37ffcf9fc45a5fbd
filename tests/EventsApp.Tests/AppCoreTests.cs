/*
 * Checks the AppCore module container and some of its modules apart from the screen.
 * TestApp.Bootstrap builds a bootstrapper wired like the app's; the container tests need no
 * server, while the token and API key tests run against the shared ServerFixture. The checks cover
 * resolution per context and under overrides, an in-memory entity store whose volatile copy
 * commits onto it, token login persisting across bootstrappers, and the API key header.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AppCore;
using AppCore.Implementations;
using AppCore.Interfaces;
using AppCore.TokenAuthModule;
using EventsApp.LoginProviders;
using SharedCore.Entities;
using SharedCore.Interfaces;
using Xunit;

namespace EventsApp.Tests
{
    /// <summary>A bootstrapper wired as the app wires it (002 defaults, token auth), storing under a fresh folder.</summary>
    static class TestApp
    {
        /// <summary>
        /// A null storageSubPath gets a new GUID folder, so each call starts with empty storage;
        /// passing the same path lets two bootstrappers share what was persisted.
        /// </summary>
        public static IAppCoreBootstrapper Bootstrap(string serverUrl, string storageSubPath = null)
        {
            return new DefaultAppCoreBootstrapper(serverUrl)
                .EnableAndroidDefaultModules(storageSubPath ?? Guid.NewGuid().ToString("N"), Newtonsoft.Json.DateTimeZoneHandling.Utc, Newtonsoft.Json.DateFormatHandling.IsoDateFormat)
                .EnableTokenAuth()
                .Register<LoginProviderManager>();
        }
    }

    /// <summary>
    /// A minimal module whose Value tells two instances apart.
    /// </summary>
    public class Counter : IAppModule
    {
        public IAppCoreContext Context { get; set; }
        public int Value { get; set; }
    }

    public class AppCoreTests
    {
        [Fact]
        public void ModulesRegisteredByTypeInstanceAndFactoryResolvePerContext()
        {
            var shared = new Counter { Value = 7 };
            var b = TestApp.Bootstrap("http://127.0.0.1:1/").Register<Counter>(shared)
                .Register<IJsonSerializer>(c => new AppCore.XamAnd.Implementations.NewtonsoftJsonSerializer { Context = c });
            var main = b.MainContext;

            // An instance registration resolves to that very object, and the auth module carries
            // the context that resolved it.
            Assert.Same(shared, main.ResolveModule<Counter>());
            Assert.Same(main, main.ResolveModule<IAppAuthModule>().Context);
            // The token auth module serves both interfaces as a single object.
            Assert.Same(main.ResolveModule<IAppAuthModule>(), main.ResolveModule<IRestAppModule>());

            // A new context builds its own modules; an override applies only to the copy it returns.
            var child = main.New(false);
            // A factory registration builds a separate instance for each context.
            Assert.NotSame(main.ResolveModule<IJsonSerializer>(), child.ResolveModule<IJsonSerializer>());
            var other = new Counter { Value = 1 };
            // Override returns a new context; main keeps resolving the shared counter.
            var overridden = main.Override(typeof(Counter), c => other);
            Assert.Same(other, overridden.ResolveModule<Counter>());
            Assert.Same(shared, main.ResolveModule<Counter>());

            Assert.Throws<InvalidOperationException>(() => main.ResolveModule<AppCoreTests>());
            Assert.Throws<InvalidOperationException>(() => b.Register(typeof(string), typeof(string)));
            Assert.Throws<InvalidOperationException>(() => b.Register(typeof(Counter), typeof(string)));
        }

        [Fact]
        public async Task InMemoryEntityEngineWorkingCopyCommitsOntoTheStore()
        {
            var b = TestApp.Bootstrap("http://127.0.0.1:1/").EnableInMemoryEntitiesEngine();
            var store = b.MainContext.ResolveModule<IEntitiesEngineAppModule>();
            await store.UpdateEntities("person", new[] { new Entity { CorrelationId = "p1" }, new Entity { CorrelationId = "p2" } });

            // Changes on the volatile copy stay out of the store until Commit.
            var copy = store.AsVolatile();
            await copy.DeleteEntities("person", new[] { "p1" });
            await copy.UpdateEntities("person", new[] { new Entity { CorrelationId = "p3" } });
            await copy.SetEntityRelation("person", "p2", "knows", "person", new[] { "p3" });

            // Ids are sorted so the check does not depend on storage order.
            Assert.Equal(new[] { "p1", "p2" }, (await store.GetEntities<Entity>("person")).Select(e => e.CorrelationId).OrderBy(id => id));
            Assert.Equal(new[] { "p2", "p3" }, (await copy.GetEntities<Entity>("person")).Select(e => e.CorrelationId).OrderBy(id => id));

            Assert.Equal(EEActionResult.Succesful, await copy.Commit());
            Assert.Equal(new[] { "p2", "p3" }, (await store.GetEntities<Entity>("person")).Select(e => e.CorrelationId).OrderBy(id => id));
            // The relation set on the copy reaches the store with the commit as well.
            Assert.Equal("p3", Assert.Single(await store.GetEntityRelations("person", "p2", "knows")).TargetCorrelationId);
        }
    }

    [Collection("server")]
    public class AppCoreServerTests
    {
        readonly ServerFixture server;

        public AppCoreServerTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public async Task TokenAuthLogsInValidatesAndLogsOut()
        {
            // The same folder is given to both bootstrappers below.
            var storage = Guid.NewGuid().ToString("N");
            var ctx = TestApp.Bootstrap(server.Url, storage).MainContext;
            var auth = ctx.ResolveModule<IAppAuthModule>();

            // A wrong password yields null.
            Assert.Null(await auth.Login("mario", "wrong"));
            var user = await auth.Login("mario", "mario123");
            Assert.Equal("u1", user.UserIdentifier);
            Assert.False(string.IsNullOrEmpty(ctx.GetItem("usertoken") as string));

            // The token is persisted: a new bootstrapper over the same storage validates it.
            var again = TestApp.Bootstrap(server.Url, storage).MainContext;
            Assert.Equal("mario", (await again.ResolveModule<IAppAuthModule>().CheckLogin(true)).UserName);

            auth.Logout();
            // After Logout no user is found and the context's identity is cleared.
            Assert.Null(await auth.CheckLogin(true));
            Assert.Null(ctx.UserIdentity);
        }

        [Fact]
        public async Task ApiRestModuleSendsTheApiKey()
        {
            var ctx = TestApp.Bootstrap(server.Url).MainContext;
            // Built before the key is set, so this module sends no API key; the second, built
            // after SetItem, sends it.
            var anonymous = (IRestAppModule)ctx.Build(typeof(ApiRestModule));
            ctx.SetItem(ApiRestModule.APIKEY_CONTEXTKEY, "events-api-key");
            var rest = (IRestAppModule)ctx.Build(typeof(ApiRestModule));

            // Without the key the server answers 401.
            Assert.Equal(401, (await anonymous.Delete("/contents/api/a.txt")).StatusCode);
            Assert.True((await rest.PostFile("/contents/api/a.txt", "a.txt", new MemoryStream(Encoding.UTF8.GetBytes("hi")))).Success);
            // The listing must contain the uploaded path; the file is deleted again afterwards.
            Assert.Contains("/api/a.txt", (await rest.Get("/contents/list/?q=%5E%2Fapi%2F")).AsJToken().ToString());
            Assert.True((await rest.Delete("/contents/api/a.txt")).Success);
        }
    }
}
