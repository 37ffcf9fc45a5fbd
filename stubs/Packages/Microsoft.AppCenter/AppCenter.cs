// Stand-in for Microsoft.AppCenter with Analytics and Crashes (packages Microsoft.AppCenter,
// .Analytics, .Crashes): records the app secret and the services started, and shows them.
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms.Platform.Text;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        public static string AppSecret { get; private set; }

        public static IReadOnlyList<Type> StartedServices { get; private set; } = new Type[0];

        public static void Start(string appSecret, params Type[] services)
        {
            AppSecret = appSecret;
            StartedServices = StartedServices.Union(services).ToList();
            Screen.Notice($"AppCenter: started {string.Join(", ", services.Select(s => s.Name))}");
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    /// <summary>The Analytics service, as named to AppCenter.Start.</summary>
    public static class Analytics
    {
    }
}

namespace Microsoft.AppCenter.Crashes
{
    /// <summary>The Crashes service, as named to AppCenter.Start.</summary>
    public static class Crashes
    {
    }
}
