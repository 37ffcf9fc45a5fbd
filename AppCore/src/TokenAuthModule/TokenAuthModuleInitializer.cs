using AppCore.Interfaces;

namespace AppCore
{
    public static class TokenAuthModuleInitializer
    {
        /// <summary>
        /// TokenAuthModule answers both as IAppAuthModule and as IRestAppModule: the REST entry is a
        /// factory returning the context's auth instance, so both share one token.
        /// </summary>
        public static IAppCoreBootstrapper EnableTokenAuth(this IAppCoreBootstrapper bootstrapper)
        {
            return bootstrapper
                .Register<IAppAuthModule, AppCore.TokenAuthModule.TokenAuthModule>()
                .Register<IRestAppModule>(c => (IRestAppModule)c.ResolveModule<IAppAuthModule>());
        }
    }
}
