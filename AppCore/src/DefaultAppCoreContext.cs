/*
 * Holds the state for one application context: a locked key/value item store that raises
 * PropertyChanged for each key written, a cache of module instances keyed by the type's ToString
 * text, and resolver overrides that take precedence over the bootstrapper's factories. Override
 * derives a new context through New(true), which copies items, user identity and overrides but not
 * cached modules, so modules are built again there. Build chooses a constructor by reflection,
 * fills each parameter with this context or a resolved module, and then assigns Context on
 * IAppModule results.
 */
using AppCore.Interfaces;
using EntitiesEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ComponentModel;

namespace AppCore
{
    public class DefaultAppCoreContext : IAppCoreContext
    {
        IAppCoreBootstrapper bootstrapper;
        IUserIdentity userIdentity;
        public event PropertyChangedEventHandler PropertyChanged;
        Dictionary<string, object> _items = new Dictionary<string, object>();
        Dictionary<string, IAppModule> _modules = new Dictionary<string, IAppModule>();
        Dictionary<string, Func<IAppCoreContext, IAppModule>> _overriddenResolvers = new Dictionary<string, Func<IAppCoreContext, IAppModule>>();

        public DefaultAppCoreContext(IAppCoreBootstrapper bootstrapper)
        { this.bootstrapper = bootstrapper; }


        private void propertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public IUserIdentity UserIdentity
        {
            get { return userIdentity; }
            set {
                userIdentity = value;
                propertyChanged("UserIdentity");
            }
        }

        public string EntryPoint { get { return this.GetItem("appcore.entrypoint") as string; } }

        public IAppCoreContext SetItem(string key, object val)
        {
            lock (_items)
                _items[key] = val;

            // The event is raised after the lock is released, so handlers may call GetItem or
            // SetItem again; the item key itself is passed as the property name.
            propertyChanged(key);

            return this;
        }

        public object GetItem(string key)
        {
            object val = null;
            lock (_items)
                _items.TryGetValue(key, out val);
            return val;
        }

        Func<IAppCoreContext, IAppModule> getModuleFactory(Type module)
        {
            
            var n = module.ToString();
            // An override registered through Override wins over the bootstrapper's factory for the
            // same type text.
            if(_overriddenResolvers.ContainsKey(n))
                return _overriddenResolvers[n];

            return bootstrapper.GetModuleFactory(module);
        }

        public bool CanResolve(Type moduleType)
        {
            if (!_overriddenResolvers.ContainsKey(moduleType.ToString()))
                return bootstrapper?.CanResolve(moduleType) ?? false;
            return true;
        }

        public IAppModule ResolveModule(Type module)
        {
            IAppModule m = null;
            // The factory runs while the _modules lock is held, so each type is built at most once
            // per context; a factory that resolves another module on the same thread re-enters the
            // lock, since Monitor locks are reentrant.
            lock (_modules)
            {
                if (!_modules.TryGetValue(module.ToString(), out m))
                {
                    m = getModuleFactory(module)(this);
                    _modules[module.ToString()] = m;
                }
            }
            return m;
        }

        public IAppCoreContext New(bool copyItems)
        {
            // The module cache is not copied, so the new context builds its own module instances.
            var context = new DefaultAppCoreContext(bootstrapper) { UserIdentity = this.UserIdentity };

            if (copyItems)
            {
                lock (_items)
                    context._items = new Dictionary<string, object>(_items);
            }

            // The overrides are copied into a new dictionary, so an Override applied to the child
            // leaves the parent unchanged.
            context._overriddenResolvers = new Dictionary<string, Func<IAppCoreContext, IAppModule>>(_overriddenResolvers);

            return context;
        }

        public IAppCoreContext Override(Type moduleType, Func<IAppCoreContext, IAppModule> resolver)
        {
            DefaultAppCoreContext context = (DefaultAppCoreContext)this.New(true);
            context._overriddenResolvers[moduleType.ToString()] = resolver;

            return context;
        }

        public void Dispose()
        {
            // Cached modules are only dropped here, not disposed.
            _items?.Clear();
            _items = null;

            _modules?.Clear();
            _modules = null;

            _overriddenResolvers?.Clear();
            _overriddenResolvers = null;
        }

        public object Build(Type objectType)
        {
            var appContextType = typeof(IAppCoreContext);

            //trova il primo costruttore che abbia tutti i parametri risolvibili/compatibili con il context 
            var constructor = objectType.GetTypeInfo().DeclaredConstructors.FirstOrDefault((c) =>
            {
                // A parameterless constructor passes this test, because All is true on an empty
                // sequence; when several constructors qualify, the first in DeclaredConstructors
                // order is used, and non-public constructors are included.
                return c.GetParameters().All((pi) => pi.ParameterType == appContextType || this.CanResolve(pi.ParameterType));
            });

            if (constructor == null)
                throw new InvalidOperationException("Non è possibile trovare un costruttore valido per il tipo " + objectType.ToString() + " ");

            try
            {
                var moduleObject = constructor.Invoke(
                    constructor.GetParameters().Select(parameter => parameter.ParameterType)
                        .Select((ptype) => ptype == appContextType ? (object)this : this.ResolveModule(ptype))
                        .ToArray());

                // Context is assigned only after the constructor returns, so inside the
                // constructor the context is reachable only through an IAppCoreContext parameter.
                if (moduleObject is IAppModule)
                {
                    (moduleObject as IAppModule).Context = this;
                }
                return moduleObject;
            }
            catch (Exception e)
            {
                // Any failure from resolving or invoking, including a TargetInvocationException
                // raised by the constructor, is wrapped with the type name.
                throw new AggregateException("si è verificato un errore durante la costruzione del tipo " + objectType.Name, e);
            }
        }
    }
}
