/*
 * Adds a chainable extension that registers InMemoryEntitiesEngineAppModule as the
 * IEntitiesEngineAppModule, which the context builds when the module is first resolved.
 */
using AppCore.Implementations;
using AppCore.Interfaces;

namespace AppCore
{
    public static class InMemoryEntitiesEngineInitializer
    {
        public static IAppCoreBootstrapper EnableInMemoryEntitiesEngine(this IAppCoreBootstrapper bootstrapper)
        {
            return bootstrapper.Register<IEntitiesEngineAppModule, InMemoryEntitiesEngineAppModule>();
        }
    }
}
