using System;
using System.Collections.Generic;
using AppCore.Interfaces;
using EventsApp.Core;

namespace Nostromo
{
    /// <summary>
    /// Start-up extensions: the app runs each one after the container is built, with the
    /// bootstrapper, the container and the view factory (e.g. to register more views).
    /// </summary>
    public static class Bootstrap
    {
        public static List<Action<IAppCoreBootstrapper, Container, AppDynViewFactory>> Extensions { get; }
            = new List<Action<IAppCoreBootstrapper, Container, AppDynViewFactory>>();
    }
}
