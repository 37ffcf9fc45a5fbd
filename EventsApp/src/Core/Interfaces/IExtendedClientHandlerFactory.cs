/*
 * Extends the HTTP client handler factory with handlers built from an app context, one
 * authenticated and one skipping token expiration checks.
 */
namespace EventsApp.Core.Interfaces
{
    using System.Net.Http;
    using AppCore.Interfaces;

    public interface IExtendedClientHandlerFactory : IHttpClientHandlerFactory
    {
        HttpClientHandler CreateAuthenticated(IAppCoreContext context);

        HttpClientHandler CreateWithoutTokenExpirationCheck(IAppCoreContext context);
    }
}
