/*
 * Contract for sending HTTP requests. Send carries a string body, extra headers and an encoding,
 * and PostFile and PostFiles upload streams. The extension methods below map verbs onto Send,
 * turning object bodies into JSON first.
 */
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace AppCore.Interfaces
{
    public interface IRestAppModule : IAppModule
    {
        Task<RestResponse> Send(string url, HttpMethod method, string body, IDictionary<string, string> additionalHeaders = null, Encoding encoding = null);

        Task<RestResponse> PostFile(string url, string fileName, Stream fileContent);

        Task<RestResponse> PostFiles(string url, string[] fileNameArray, Stream[] fileContentArray);
    }

    /// <summary>
    /// Verb shortcuts over Send; a body that is not already a string is serialized with the
    /// context's IJsonSerializer.
    /// </summary>
    public static class RestAppModuleExtensions
    {
        public static Task<RestResponse> Get(this IRestAppModule rest, string url, IDictionary<string, string> additionalHeaders = null, Encoding encoding = null)
        {
            // Get and Delete send no body.
            return rest.Send(url, HttpMethod.Get, null, additionalHeaders, encoding);
        }

        public static Task<RestResponse> Delete(this IRestAppModule rest, string url, IDictionary<string, string> additionalHeaders = null, Encoding encoding = null)
        {
            return rest.Send(url, HttpMethod.Delete, null, additionalHeaders, encoding);
        }

        public static Task<RestResponse> Post(this IRestAppModule rest, string url, object body, IDictionary<string, string> additionalHeaders = null, Encoding encoding = null)
        {
            return rest.Send(url, HttpMethod.Post, toBody(rest, body), additionalHeaders, encoding);
        }

        public static Task<RestResponse> Put(this IRestAppModule rest, string url, object body, IDictionary<string, string> additionalHeaders = null, Encoding encoding = null)
        {
            return rest.Send(url, HttpMethod.Put, toBody(rest, body), additionalHeaders, encoding);
        }

        static string toBody(IRestAppModule rest, object body)
        {
            // A null body stays null and a string is passed as it is, so a string already holding
            // JSON is sent unchanged rather than serialized again into a quoted string.
            if (body == null || body is string)
                return body as string;
            // Needs the module's Context to be set and an IJsonSerializer to be resolvable; the
            // serializer is resolved on every call.
            return rest.Context.ResolveModule<IJsonSerializer>().Serialize(body);
        }
    }
}
