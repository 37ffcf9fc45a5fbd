/*
 * Module contract that looks up catalog values and gets or sets the current language.
 */
using System.Threading.Tasks;
using AppCore.Interfaces;

namespace EventsApp.Core
{
    public interface IAppCatalog : IAppModule
    {
        string GetValue(string value);
        Task SetLanguage(string value = null);
        string GetLanguage();
    }
}
