using AppCore.Interfaces;

namespace AppCore
{
    // Joins the build when EventsApp.Core.LeadGenerationModule exists (lead issue).
    public static class AppLeadModuleInitializer
    {
        public static IAppCoreBootstrapper EnableAppLead(this IAppCoreBootstrapper bootstrapper)
        {
            return bootstrapper.Register<EventsApp.Core.LeadGenerationModule>();
        }
    }
}
