/*
 * Registers the deferred content module as the IAppContentModule implementation and adds a factory
 * for the concrete deferred type, after storing the cache path in the main context. The factory
 * resolves IAppContentModule and either returns it directly or wraps it.
 */
using AppCore.Interfaces;

namespace AppCore
{
    public static class DeferredAppContentModuleInitializer
    {
        public static IAppCoreBootstrapper EnableDeferredAppContentModule(this IAppCoreBootstrapper bootstrapper, string cacheRelativePath = "contents")
        {
            bootstrapper.MainContext.SetItem("AppContentModule.FileSystemPath", cacheRelativePath);
            return bootstrapper
                .Register<IAppContentModule, AppCore.DeferredAppContentModule.DeferredAppContentModule>()
                .Register<AppCore.DeferredAppContentModule.DeferredAppContentModule>(x =>
                {
                    var module = x.ResolveModule<IAppContentModule>();
                    // When the registered module is already the deferred type it is returned;
                    // otherwise WithInternalAppContent builds a deferred module around it.
                    if (module is AppCore.DeferredAppContentModule.DeferredAppContentModule)
                    {
                        return module as AppCore.DeferredAppContentModule.DeferredAppContentModule;
                    }
                    return AppCore.DeferredAppContentModule.DeferredAppContentModule.WithInternalAppContent(module);
                });
        }
    }
}
