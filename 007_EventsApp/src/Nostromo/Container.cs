using Autofac;

namespace Nostromo
{
    /// <summary>
    /// The application's dependency container; Default is set by the setup's Init.
    /// </summary>
    public class Container
    {
        readonly IContainer _container;

        public Container(IContainer container)
        {
            _container = container;
        }

        public static Container Default { get; internal set; }

        public T Resolve<T>()
        {
            return _container.Resolve<T>();
        }

        /// <summary>The registered service of the type; null when there is none.</summary>
        public object ResolveOptional(System.Type type)
        {
            return _container.ResolveOptional(type);
        }
    }
}
