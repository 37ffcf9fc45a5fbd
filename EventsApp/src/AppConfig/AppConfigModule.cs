using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AppCore;
using AppCore.Interfaces;
using Caching;

namespace AppConfig
{
    /// <summary>
    /// The server's settings for the current channel (GET /config/?channel=), string to string.
    /// </summary>
    public class AppConfigModule : IAppModule
    {
        private readonly IRestAppModule _rest;
        private readonly ICacheModule _cache;
        private readonly AppPagesModule.AppPagesModule _pages;
        private Dictionary<string, string> _config;
        private string _channel;

        public IAppCoreContext Context { get; set; }

        public AppConfigModule(IRestAppModule rest, ICacheModule cache, AppPagesModule.AppPagesModule pages)
        {
            _rest = rest;
            _cache = cache;
            _pages = pages;
        }

        /// <summary>
        /// Fetches the settings once per channel; offline, the stored copy of the channel stands
        /// in. False when neither is available.
        /// </summary>
        public async Task<bool> FetchAppConfigIfNeeded()
        {
            var channel = _pages.CurrentChannel ?? "";
            if (_config != null && _channel == channel)
                return true;
            try
            {
                _config = await _cache.Get($"app_config_ch_{channel}", async ct =>
                {
                    var response = await _rest.Get($"/config/?channel={Uri.EscapeDataString(channel)}");
                    if (!response.Success)
                        throw new InvalidOperationException($"Configurazione non disponibile ({response.StatusCode})", response.Exception);
                    return response.ContentAs<Dictionary<string, string>>();
                }).TryGet(TimeSpan.FromDays(EventsApp.Core.Globals.CacheOfflineTimeExpiration));
                _channel = channel;
            }
            catch (Exception)
            {
                _config = null;
            }
            return _config != null;
        }

        /// <summary>
        /// Null when the setting is missing or nothing was fetched.
        /// </summary>
        public string GetConfigValue(string key)
        {
            return _config != null && _config.TryGetValue(key, out var value) ? value : null;
        }
    }
}
