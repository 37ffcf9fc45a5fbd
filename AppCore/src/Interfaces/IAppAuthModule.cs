/*
 * Contract for logging a user in and out, checking an existing login, hashing strings with MD5 and
 * adding credentials to HTTP requests.
 */
using System.Net.Http;
using System.Threading.Tasks;

namespace AppCore.Interfaces
{
    public interface IAppAuthModule : IAppModule
    {
        string MD5(string stringToConvert);

        void AuthenticateRequest(HttpRequestMessage message);

        Task<IUserIdentity> CheckLogin(bool performOnlineValidation);

        Task<IUserIdentity> Login(string username, string password, bool remember = false);

        void Logout();
    }
}
