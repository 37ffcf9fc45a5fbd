/*
 * Keeps a registry that maps module types to factories, each of which builds a module from a
 * context. Registrations write to a locked dictionary and clear a cached copy. Lookups read that
 * copy, which is rebuilt on the next read after any registration. A factory can come from a
 * delegate, from one fixed instance, or from an implementation type that the context builds on
 * demand. The first bootstrapper constructed becomes the static Instance, and each bootstrapper
 * creates its own main context that stores the entry point string.
 */
using AppCore.Interfaces;
using EntitiesEngine;
using System;
using System.Collections.Generic;

namespace AppCore
{
    public class DefaultAppCoreBootstrapper : IAppCoreBootstrapper
    {

        /// <summary>
        /// Only the first bootstrapper constructed is stored here; later ones never replace it.
        /// </summary>
        public static IAppCoreBootstrapper Instance { get; private set; }

        Dictionary<Type, Func<IAppCoreContext, IAppModule>> _moduleFactories;
        /// <summary>
        /// Snapshot of _moduleFactories served to readers; null means it must be rebuilt from the
        /// registry.
        /// </summary>
        Dictionary<Type, Func<IAppCoreContext, IAppModule>> _readonly;

        public DefaultAppCoreBootstrapper(string serverCoreEntryPointUrl = "")
        {
            if (Instance == null)
            {
                Instance = this;
            }
            MainContext = new DefaultAppCoreContext(this);
            // An empty entry point string is stored as given, since the parameter defaults to it.
            MainContext.SetItem("appcore.entrypoint", serverCoreEntryPointUrl);
            _moduleFactories = new Dictionary<Type, Func<IAppCoreContext, IAppModule>>();
        }

        public IAppCoreContext MainContext { get; private set; }

        public virtual IDictionary<Type, Func<IAppCoreContext, IAppModule>> ModuleFactories
        {
            get
            {
                // The copy is built lazily on first read after a Register call, so reads do not
                // take the lock once the snapshot exists.
                if (_readonly == null)
                {
                    lock (_moduleFactories)
                    {
                        _readonly = new Dictionary<Type, Func<IAppCoreContext, IAppModule>>(_moduleFactories);
                    }
                }
                // Callers get a copy, so adding to it does not change the registry; registrations
                // must go through Register.
                return _readonly;
            }
        }

        public bool CanResolve(Type moduleType)
        {
            return ModuleFactories.ContainsKey(moduleType);
        }

        public Func<IAppCoreContext, IAppModule> GetModuleFactory(Type moduleType)
        {
            Func<IAppCoreContext, IAppModule> factory = null;
            // Throws for unregistered types; use CanResolve to check first.
            if(!ModuleFactories.TryGetValue(moduleType, out factory))
            {
                throw new InvalidOperationException("Non è stato registrato nessun modulo di tipo " + moduleType.ToString());
            }
            return factory;
        }

        public IAppCoreBootstrapper Register(Type moduleType, Func<IAppCoreContext, IAppModule> factory)
        {
            lock (_moduleFactories)
            {
                // Clearing the snapshot makes the next ModuleFactories read include this
                // registration; a later registration for the same type replaces the earlier one.
                _readonly = null;
                _moduleFactories[moduleType] = factory;
            }
            return this;
        }

        /// <summary>
        /// Gives the instance the main context now, and the factory ignores the context passed to
        /// it, returning that same object on every call.
        /// </summary>
        public IAppCoreBootstrapper Register(Type moduleType, object instance)
        {
            (instance as IAppModule).Context = MainContext;
            lock (_moduleFactories)
            {
                _readonly = null;
                _moduleFactories[moduleType] = (c) =>
                {
                    return instance as IAppModule;
                };
            }
            return this;
        }

        public virtual IAppCoreBootstrapper Register(Type moduleType, Type moduleImplementation)
        {
            // Both checks run before anything is stored: the key type must implement IAppModule
            // and the implementation must be assignable to it.
            if(!Utils.ImplementsInterface<IAppModule>(moduleType))
            {
                throw new InvalidOperationException("Non posso registrare il tipo " + moduleImplementation.ToString() + 
                    " perchè non implementa l'interfaccia IAppModule");
            }
            if(!(moduleType.IsAssignableFrom(moduleImplementation)))
            {
                throw new InvalidOperationException("Non posso registrare il tipo " + moduleImplementation.ToString() +
                    " perchè non implementa il tipo " + moduleType.ToString());
            }
            lock (_moduleFactories)
            {
                _readonly = null;
                // Nothing is constructed yet; each factory call builds a new object through the
                // context it is given.
                _moduleFactories[moduleType] = (c) => tryConstruct(c, moduleImplementation);
            }
            return this;
        }


        /// <summary>
        /// Lets the context build the type, then rejects any result that is not an IAppModule.
        /// </summary>
        public IAppModule tryConstruct(IAppCoreContext context, Type implementation)
        {
            var obj = context.Build(implementation);
            if (!(obj is IAppModule))
            {
                throw new ArgumentException(string.Format("{0} non implementa l'interfaccia IAppModule", obj.GetType()));
            }
            return obj as IAppModule;
        }

    }
}
