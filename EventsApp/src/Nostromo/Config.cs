using AppConfig;
using AppCore.Interfaces;

namespace Nostromo
{
    /// <summary>
    /// The server configuration values, read through the main context's AppConfigModule.
    /// </summary>
    public static class Config
    {
        internal static IAppCoreContext Context { get; set; }

        public static string GetConfigValue(string key)
        {
            return Context.ResolveModule<AppConfigModule>().GetConfigValue(key);
        }
    }
}
