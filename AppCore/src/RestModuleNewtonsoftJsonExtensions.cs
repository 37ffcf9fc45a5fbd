/*
 * Adds a helper that deserializes a REST response's content into T.
 */
using AppCore.Interfaces;

namespace AppCore
{
    public static class RestModuleNewtonsoftJsonExtensions
    {

        /// <summary>
        /// Uses the JSON serializer module resolved from the static bootstrapper's main context, so
        /// a bootstrapper must already have been constructed.
        /// </summary>
        public static T ContentAs<T>(this RestResponse response) where T : class
        {
            return DefaultAppCoreBootstrapper.Instance.MainContext.ResolveModule<IJsonSerializer>()
                .Deserialize<T>(response.Content);
        }
    }
}
