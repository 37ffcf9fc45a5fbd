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

        /// <summary>
        /// The registered dependency of that type, or null when none is registered.
        /// </summary>
        public object ResolveOrNull(System.Type type)
        {
            return _container.ResolveOptional(type);
        }
    }
}
