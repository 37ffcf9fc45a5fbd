/*
 * Configures the framework in a fixed order through a fluent builder whose methods all return the
 * same setup. UseAutofacContainer has to run before any dependency registration, because
 * registration uses its builder. Init runs last: it publishes the built container and the view
 * activator, then hands each recorded view assembly to ViewFactory.Instance, which must already
 * have been set through Initialize.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Autofac;
using EventsApp.Core;

namespace Nostromo
{
    public static class NostromoApp
    {
        public static NostromoSetup Setup()
        {
            return new NostromoSetup();
        }
    }

    /// <summary>
    /// Collects the container registrations and the view assemblies; Init builds the container
    /// (Container.Default) and registers the views in ViewFactory.Instance.
    /// </summary>
    public class NostromoSetup
    {
        /// <summary>
        /// Null until UseAutofacContainer is called; both RegisterAssemblyDependencies and Init use
        /// it.
        /// </summary>
        ContainerBuilder _builder;
        Func<Type, object> _viewActivator;
        readonly List<Assembly> _viewAssemblies = new List<Assembly>();

        public NostromoSetup UseAutofacContainer()
        {
            _builder = new ContainerBuilder();
            return this;
        }

        public NostromoSetup UseGenericPlatformViewActivator()
        {
            // Method group for Activator.CreateInstance(Type), which calls each view's public
            // parameterless constructor.
            _viewActivator = Activator.CreateInstance;
            return this;
        }

        public NostromoSetup RegisterDependenciesInAssemblyOf<T>()
        {
            return RegisterAssemblyDependencies(typeof(T).GetTypeInfo().Assembly);
        }

        public NostromoSetup RegisterViewsInAssemblyOf<T>()
        {
            return RegisterAssemblyViews(typeof(T).GetTypeInfo().Assembly);
        }

        /// <summary>
        /// Registers the assembly's [Dependency] classes as themselves and their interfaces, one
        /// shared instance each.
        /// </summary>
        public NostromoSetup RegisterAssemblyDependencies(Assembly assembly)
        {
            _builder.RegisterAssemblyTypes(assembly)
                .Where(t => t.GetCustomAttribute<DependencyAttribute>() != null)
                .AsSelf()
                .AsImplementedInterfaces()
                .SingleInstance();
            return this;
        }

        public NostromoSetup RegisterAssemblyViews(Assembly assembly)
        {
            // The assembly is only recorded here; its views are registered when Init runs.
            _viewAssemblies.Add(assembly);
            return this;
        }

        public void Init()
        {
            Container.Default = new Container(_builder.Build());
            // Stays null unless UseGenericPlatformViewActivator was called, and Build.View invokes
            // it for every view.
            Build.ViewActivator = _viewActivator;
            foreach (var assembly in _viewAssemblies)
            {
                ViewFactory.Instance.RegisterAssembly(assembly);
            }
        }
    }
}
