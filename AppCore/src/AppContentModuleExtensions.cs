using System.IO;
using System.Threading.Tasks;
using AppCore.Interfaces;

namespace AppCore
{
    public static class AppContentModuleExtensions
    {
        /// <summary>Opens the content file (fetching it if needed) and reads it as text.</summary>
        public static async Task<string> ReadAllText(this IAppContentModule contents, string key)
        {
            using (var reader = new StreamReader(await contents.Open(key)))
                return await reader.ReadToEndAsync();
        }
    }
}
