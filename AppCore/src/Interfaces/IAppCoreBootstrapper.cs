/*
 * Registry mapping module types to factories that build modules for a context. Modules are
 * registered by factory, instance or implementation type, and the generic Register extensions call
 * these overloads.
 */
using System;
using System.Collections.Generic;

namespace AppCore.Interfaces
{
    public interface IAppCoreBootstrapper
    {
        IAppCoreContext MainContext { get; }

        IDictionary<Type, Func<IAppCoreContext, IAppModule>> ModuleFactories { get; }

        bool CanResolve(Type moduleType);

        Func<IAppCoreContext, IAppModule> GetModuleFactory(Type moduleType);

        IAppCoreBootstrapper Register(Type moduleType, Func<IAppCoreContext, IAppModule> factory);

        IAppCoreBootstrapper Register(Type moduleType, object instance);

        IAppCoreBootstrapper Register(Type moduleType, Type moduleImplementation);
    }
}
