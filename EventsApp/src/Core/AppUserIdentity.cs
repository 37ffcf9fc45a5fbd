/*
 * Plain settable data holder for a user's identifier, name, login count, claims and error;
 * GetClaims returns the Claims array as it is.
 */
using AppCore.Interfaces;

namespace EventsApp.Core
{
    public class AppUserIdentity : IUserIdentity
    {
        public string UserIdentifier { get; set; }

        public string UserName { get; set; }

        public int LoginCount { get; set; }

        public string[] Claims { get; set; }

        public string[] GetClaims() => Claims;

        public string Error { get; set; }
    }
}
