/*
 * Module that builds an HttpClientHandler for a given context and requesting module.
 */
using System.Net.Http;

namespace AppCore.Interfaces
{
    public interface IHttpClientHandlerFactory : IAppModule
    {
        HttpClientHandler Create(IAppCoreContext context, IAppModule module);
    }
}
