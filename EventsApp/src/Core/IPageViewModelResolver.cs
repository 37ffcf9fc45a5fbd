/*
 * Contract that produces an IPageViewModel for a page, either looked up by its id string or passed
 * in as an AppPage.
 */
using System;
using System.Threading.Tasks;
using AppCore.Interfaces;
using Newtonsoft.Json.Linq;
using Nostromo.Interfaces;
using AppPagesModule;

namespace EventsApp.Core
{
    public interface IPageViewModelResolver
    {
        /// <summary>
        /// In both methods buttonTitle defaults to an empty string and options to null.
        /// </summary>
        Task<IPageViewModel> GetPageViewModelById(IAppCoreContext context, string pageId, Func<IDisposable> onFetchFunc, IPageNavigator navigator, string buttonTitle = "", JObject options = null);
        Task<IPageViewModel> GetPageViewModelByAppPage(IAppCoreContext context, AppPage page,Func<IDisposable> onFetchFunc, IPageNavigator navigator, string buttonTitle = "", JObject options = null);
    }
}
