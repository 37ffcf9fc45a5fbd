using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using AppCore.Interfaces;

namespace AppCore
{
    /// <summary>
    /// Downloads files (e.g. an exported PDF) from the server with the user's authentication.
    /// </summary>
    public class HttpClientModule : IAppModule
    {
        private static readonly HttpClient s_client = new HttpClient();
        private readonly IAppAuthModule _auth;

        public IAppCoreContext Context { get; set; }

        public HttpClientModule(IAppCoreContext context, IAppAuthModule auth)
        {
            Context = context;
            _auth = auth;
        }

        /// <summary>
        /// The file's content and its name (from Content-Disposition, else the URL), or
        /// (null, null) when the server does not deliver it.
        /// </summary>
        public async Task<(Stream stream, string fileName)> GetFileStreamAsync(string url)
        {
            var uri = Uri.TryCreate(url, UriKind.Absolute, out var absolute) && !url.StartsWith("/")
                ? absolute
                : new Uri($"{Context.EntryPoint.TrimEnd('/')}/{url.TrimStart('/')}");
            var request = new HttpRequestMessage(HttpMethod.Get, uri);
            _auth.AuthenticateRequest(request);
            try
            {
                using (var response = await s_client.SendAsync(request))
                {
                    if (!response.IsSuccessStatusCode)
                        return (null, null);
                    var disposition = response.Content.Headers.ContentDisposition;
                    var fileName = (disposition?.FileNameStar ?? disposition?.FileName)?.Trim('"');
                    if (string.IsNullOrWhiteSpace(fileName))
                        fileName = Path.GetFileName(uri.AbsolutePath);
                    return (new MemoryStream(await response.Content.ReadAsByteArrayAsync()), fileName);
                }
            }
            catch (HttpRequestException)
            {
                return (null, null);
            }
        }
    }
}
