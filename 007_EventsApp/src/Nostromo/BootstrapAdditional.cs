using AppCore.Interfaces;
using EventsApp.Core;
using EventsApp.Core.Interfaces;
using EventsApp.LoginProviders;

namespace Nostromo
{
    /// <summary>
    /// The app's own start-up after the container: the configuration source and the login
    /// providers.
    /// </summary>
    public static class BootstrapAdditional
    {
        public static void Register(IAppCoreBootstrapper bootstrapper)
        {
            Config.Context = bootstrapper.MainContext;

            var providers = bootstrapper.MainContext.ResolveModule<LoginProviderManager>();
            providers.DefaultProvider = new SolveRioLoginProvider();
            providers.AdditionalProviders = new ILoginProvider[]
            {
                new SAIdentityLoginProvider(),
                new SA4MSLoginProvider(Globals.SA4MS_AppTenant),
                new WebBrowserRedirectionLoginProvider()
            };
        }
    }
}
