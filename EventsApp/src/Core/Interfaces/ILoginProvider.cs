/*
 * Pluggable login contract: flags for registration, password change and credential entry, a Type
 * string, a configuration dictionary, and callback-based login and registration flows.
 */
using System;
using System.Collections.Generic;
using AppCore.Interfaces;

namespace EventsApp.Core.Interfaces
{
    public interface ILoginProvider
    {
        bool CanRegister { get; }

        bool CanChangePassword { get; }

        bool AcceptCredentials { get; }

        string Type { get; }

        Dictionary<string, string> Configuration { get; set; }

        /// <summary>
        /// Results arrive through the callback as an identity and an Exception rather than a
        /// returned Task.
        /// </summary>
        void BeginLoginProcess(IAppCoreContext context, IDisposable loaderAnimationDisposable, string usernameFromApp, string passwordFromApp, Action<IUserIdentity, Exception> callbackWithToken);
        
        void BeginRegistrationProcess(IAppCoreContext context, Action<bool, IUserIdentity, Exception> callback);
    }
}
