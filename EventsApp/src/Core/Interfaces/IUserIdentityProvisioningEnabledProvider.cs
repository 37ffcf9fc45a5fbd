/*
 * Provider that builds an IUserIdentity from an app context and a token string asynchronously.
 */
using System.Threading.Tasks;
using AppCore.Interfaces;

namespace EventsApp.Core.Interfaces
{
    public interface IUserIdentityProvisioningEnabledProvider
    {
        Task<IUserIdentity> ProvisionUserIdentity(IAppCoreContext context, string token);
    }
}
