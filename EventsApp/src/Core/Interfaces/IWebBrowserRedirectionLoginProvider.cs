/*
 * Login provider variant that adds a call to stop its loader.
 */
namespace EventsApp.Core.Interfaces
{
    public interface IWebBrowserRedirectionLoginProvider : ILoginProvider
    {
        void StopLoader();
    }
}
