using AppCore.Interfaces;

namespace AppCore
{
    // The EnableAppLead call of App.xaml.cs: registers the lead generation module.
    public static class AppLeadModuleInitializer
    {
        public static IAppCoreBootstrapper EnableAppLead(this IAppCoreBootstrapper bootstrapper)
        {
            return bootstrapper.Register<EventsApp.Core.LeadGenerationModule>();
        }
    }
}
