/*
 * Provider that says whether it handles refresh for an issuer and refreshes a token, returning a
 * bool.
 */
using System.Threading.Tasks;
using AppCore.Interfaces;

namespace EventsApp.Core.Interfaces
{
    public interface IRefreshTokenEnabledProvider
    {
        bool CanHandleRefreshFor(string issuer);

        Task<bool> RefreshToken(IAppCoreContext context, string refreshToken);
    }
}
