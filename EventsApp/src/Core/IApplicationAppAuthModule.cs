/*
 * Extends the base auth module contract with app-level login and login-check calls, each resolving
 * to an AppUserIdentity.
 */
using System.Threading.Tasks;
using AppCore.Interfaces;

namespace EventsApp.Core
{
    public interface IApplicationAppAuthModule : IAppAuthModule
    {
        Task<AppUserIdentity> AppCheckLogin(bool performOnlineValidation = true);

        Task<AppUserIdentity> AppLogin(string username, string password, bool remember);
    }
}
