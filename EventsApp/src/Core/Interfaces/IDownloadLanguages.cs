/*
 * App module that fetches the list of LanguageChannel entries and reads one language as a
 * string-to-string dictionary.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AppCore.Interfaces;
using EventsApp.Core.Models;

namespace EventsApp.Core.Interfaces
{
    public interface IDownloadLanguages:IAppModule
    {
        Task<List<LanguageChannel>> GetLanguagesList();
        Task<Dictionary<string, string>> ReadLanguage(string language);
    }
}
