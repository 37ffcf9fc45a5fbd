/*
 * Keeps the JWT access and refresh tokens for the signed-in user and renews the access token
 * through whichever login provider accepts its issuer. StoreJWTToken writes both tokens and clears
 * the expiry and issuer cached in the shared context. refreshToken later reads the current access
 * token and parses it once to refill that cache. It then passes the stored refresh token to the
 * matching IRefreshTokenEnabledProvider. Providers such as SAIdentityLoginProvider call
 * StoreJWTToken again after a successful refresh, which starts the cycle over.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using AppCore.Interfaces;
using AppCore.Logging;
using EventsApp.Core.Interfaces;

using Microsoft.IdentityModel.JsonWebTokens;

namespace EventsApp.LoginProviders
{
    /// <summary>
    /// module to manager the login providers and it's login status.
    /// </summary>
    public class LoginProviderManager : IAppModule
    {
        readonly IAppAuthModule auth;
        readonly IPersistenceAppModule pers;


        public void StoreJWTToken(string accessToken, string refreshToken)
        {
            (auth as AppCore.TokenAuthModule.TokenAuthModule)
            .WriteToken(accessToken);
            pers.Set("jwt:refresh_token", refreshToken);
            // Clearing the cached expiry and issuer makes the next refreshToken call parse the
            // newly written token instead of reusing the previous token's values.
            Context.SetItem("jwt:exp", null);
            Context.SetItem("jwt:iss", null);
        }

        public string ReadAccessToken()
        {
            return Context.GetItem("usertoken") as string;
        }

        public string ReadRefreshToken()
        {
            return pers.Get("jwt:refresh_token");
        }

        readonly AppCore.Logging.ILog logger = AppCore.Logging.LogProvider.GetCurrentClassLogger();


        public LoginProviderManager(IAppAuthModule auth, IPersistenceAppModule pers)
        {
            this.auth = auth;
            this.pers = pers;
        }

        public IAppCoreContext Context { get; set; }
        public ILoginProvider DefaultProvider { get; set; }
        public ILoginProvider[] AdditionalProviders { get; set; }

        /// <summary>
        /// The default provider is checked first, then the additional providers in array order. The
        /// first one that accepts the issuer wins; null comes back when none does or when
        /// AdditionalProviders is null.
        /// </summary>
        public IRefreshTokenEnabledProvider GetRefreshTokenProvider(string issuer)
        {
            if (DefaultProvider is IRefreshTokenEnabledProvider && (DefaultProvider as IRefreshTokenEnabledProvider).CanHandleRefreshFor(issuer))
                return DefaultProvider as IRefreshTokenEnabledProvider;

            return AdditionalProviders?.FirstOrDefault(p => p is IRefreshTokenEnabledProvider && (p as IRefreshTokenEnabledProvider).CanHandleRefreshFor(issuer)) as IRefreshTokenEnabledProvider;
        }

        public Task<bool> RefreshToken()
        {
            return refreshToken(false);
        }

        public Task<bool> RefreshTokenIfNeeded()
        {
            return refreshToken(true);
        }

        /// <summary>
        /// With failIfNotExpired set, a token whose expiry is still in the future is left alone and
        /// false is returned; otherwise a refresh is always attempted. Every failure path returns
        /// false instead of throwing, including exceptions raised by the provider.
        /// </summary>
        public async Task<bool> refreshToken(bool failIfNotExpired)
        {
            var at = Context.GetItem("usertoken") as string;

            if (String.IsNullOrEmpty(at))
            {
                return false;
            }

            var exp = Context.GetItem("jwt:exp") as DateTime?;

            // Expiry and issuer are parsed from the token only when nothing is cached; a token
            // that cannot be parsed ends the refresh with false.
            if (!exp.HasValue)
            {
                try
                {
                    logger.Info("fetching expiration from current token");

                    var jwt = new JsonWebToken(at);
                    Context.SetItem("jwt:exp", exp = jwt.ValidTo);
                    Context.SetItem("jwt:iss", jwt.Issuer);

                    logger.Info($"current token expires at {exp}, issued from: {jwt.Issuer}");
                }
                catch (Exception ex)
                {
                    logger.Error("error fetching token expiration" + ex);
                    return false;
                }
            }

            if (failIfNotExpired)
            {
                // ValidTo is in UTC, so it is compared with UtcNow. For example, a token valid
                // until 10:00 UTC that is checked at 09:59 UTC is not refreshed.
                if (!exp.HasValue || exp.Value > DateTime.UtcNow)
                {
                    logger.Debug("token not expired yet");
                    return false;
                }
            }

            var iss = Context.GetItem("jwt:iss") as string;
            var rt = ReadRefreshToken();
            if (String.IsNullOrEmpty(iss) || String.IsNullOrEmpty(rt))
            {

                logger.Warn("no refresh token found");

                return false;
            }

            var provider = GetRefreshTokenProvider(iss);

            if (provider == null)
            {

                logger.Warn("provider for issuer: " + iss + " not found");
                return false;
            }

            try
            {
                return await provider.RefreshToken(Context, rt);
            }
            catch (Exception ex)
            {
                logger.Error("error trying to refresh token: " + ex);
            }
            return false;


        }
    }
}
