using System.Linq;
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
                // The generic provider opens the identity service's sign-in (and sign-up) page and
                // hands the code it gets back to /token/transform.
                new WebBrowserRedirectionLoginProvider { Configuration =
                {
                    ["authenticationUrl"] = SAIdentityLoginProvider.prepareLoginUrl(), ["registrationUrl"] = SAIdentityLoginProvider.prepareLoginUrl(),
                    ["callbackUrlAuthentication"] = SAIdentityLoginProvider.prepareLoginRedirectRegEx(), ["callbackUrlRegistration"] = SAIdentityLoginProvider.prepareLoginRedirectRegEx(),
                    ["tokenParameterName"] = "code", ["providerName"] = "saidentity"
                } }
            };
            providers.DefaultProvider = providers.AdditionalProviders.FirstOrDefault(p => p.GetType().Name == Globals.LoginProvider) ?? providers.DefaultProvider;
        }
    }
}
