using AppCore.Interfaces;
using System;
using System.Reflection;

namespace AppCore
{
    /// <summary>
    /// Generic forms of the bootstrapper's Register calls (by type, by instance, by factory).
    /// The generic ResolveModule&lt;T&gt;() is a member of IAppCoreContext.
    /// </summary>
    public static class IAppCoreContextExtensions
    {
        public static IAppCoreBootstrapper Register<T>(this IAppCoreBootstrapper bootstrapper) where T : class
        {
            return bootstrapper.Register(typeof(T), typeof(T));
        }

        public static IAppCoreBootstrapper Register<TModule, TImplementation>(this IAppCoreBootstrapper bootstrapper) where TImplementation : TModule
        {
            return bootstrapper.Register(typeof(TModule), typeof(TImplementation));
        }

        public static IAppCoreBootstrapper Register<T>(this IAppCoreBootstrapper bootstrapper, Func<IAppCoreContext, T> factory) where T : class
        {
            return bootstrapper.Register(typeof(T), c => (IAppModule)factory(c));
        }

        public static IAppCoreBootstrapper Register<T>(this IAppCoreBootstrapper bootstrapper, T instance) where T : class
        {
            return bootstrapper.Register(typeof(T), (object)instance);
        }

        /// <summary>
        /// Fills the object's settable properties, public or not, that are still null and whose type the
        /// context can resolve with the modules of that type, the others with the app's registered
        /// dependencies of that type (device services such as IContactsManager), if any.
        /// </summary>
        public static void Populate(this IAppCoreContext context, object target)
        {
            foreach (var property in target.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (!property.CanWrite || property.GetIndexParameters().Length != 0 || property.GetValue(target) != null)
                    continue;
                if (context.CanResolve(property.PropertyType))
                    property.SetValue(target, context.ResolveModule(property.PropertyType));
                else if (property.PropertyType.IsInterface && Nostromo.Container.Default?.ResolveOrNull(property.PropertyType) is object dependency)
                    property.SetValue(target, dependency);
            }
        }
    }
}
