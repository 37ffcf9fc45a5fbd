/*
 * Wraps account registration, credential requests and password changes as REST posts, turning each
 * reply into a value the caller can branch on. A reply counts as a success only when the HTTP call
 * succeeds and its JSON "errors" field is blank. Known error codes are recognised by substring and
 * passed back as strings, and anything else maps to a generic error string.
 */
using System.Threading.Tasks;
using AppCore.Interfaces;
using EventsApp.API;
using EventsApp.Entities;
using EventsApp.Core.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AppCore;
using System.Net.Http;

namespace EventsApp.Core
{
    public class RegistrationModule : IAppModule
    {
        private readonly IRestAppModule restClient;
        public IAppCoreContext Context { get; set; }

        public RegistrationModule(IRestAppModule restClient)
        {
            this.restClient = restClient;
        }

        /// <summary>
        /// Returns a Person built from the reply's payload on success, otherwise one of the strings
        /// "EUSEREXISTS" or "ErrorRegistering", so callers must test the runtime type.
        /// </summary>
        public async Task<object> Register(RegistrationAccount account, string channel)
        {
            var response = await restClient.Post($"registration?channel={channel}", account);
            if (response.Success)
            {
                var errors = response.ContentAs<JObject>()["errors"].ToString();
                if (string.IsNullOrWhiteSpace(errors))
                {
                    var payload = response.ContentAs<JObject>()["payload"];
                    var person = new Person
                    {
                        Name = payload["name"].Value<string>(),
                        Surname = payload["surname"].Value<string>(),
                        PasswordPlain = payload["passwordPlain"].Value<string>(),
                        Email = payload["email"].Value<string>()
                    };
                    return person;
                }
                else
                {
                    // A substring match, so an errors text naming several codes still yields
                    // "EUSEREXISTS" when that code is among them.
                    if (errors.Contains("EUSEREXISTS"))
                    {
                        return "EUSEREXISTS";
                    }
                    return "ErrorRegistering";
                }
            }
            else
            {
                return "ErrorRegistering";
            }
        }

        public async Task<bool> RequestCredential(string email, string lang)
        {
            // The lang argument is sent as the channel query parameter, and the body holds only
            // the email.
            var response = await restClient.Post($"requestcredentials?channel={lang}", new { Email = email });
            if (response.Success)
            {
                var errors = response.ContentAs<JObject>()["errors"];
                if (string.IsNullOrEmpty(errors.ToString()))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns "OK", "WRONGPASSWORD" or "ErrorChangePassword" as an object, following the same
        /// errors-field rule as Register.
        /// </summary>
        public async Task<object> ChangePassword(ChangePassword changePassword, string channel)
        {
            var response = await restClient.Post($"changepassword?channel={channel}", changePassword);
            if (response.Success)
            {
                var errors = response.ContentAs<JObject>()["errors"].ToString();
                if (string.IsNullOrWhiteSpace(errors))
                {
                   return "OK";
                }
                else
                {
                    if (errors.Contains("WRONGPASSWORD"))
                    {
                        return "WRONGPASSWORD";
                    }
                    return "ErrorChangePassword";
                }
            }
            else
            {
                return "ErrorChangePassword";
            }
        }
    }
}
