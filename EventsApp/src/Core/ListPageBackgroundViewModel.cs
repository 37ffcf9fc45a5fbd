/*
 * A list page view model that adds nothing to ListPageViewModel; it only passes the context, page
 * and page id to the base constructor.
 */
namespace EventsApp.Core
{
    using AppCore.Interfaces;
    using EventsApp.Core.Interfaces;
    using Newtonsoft.Json;
    using ReactiveUI;
    using Newtonsoft.Json.Linq;
    using AppCore;
    using System.Reactive.Linq;
    using System.Net.Http;
    using Nostromo.Navigation;
    using AppPagesModule;

    public class ListPageBackgroundViewModel : ListPageViewModel
    {

        public ListPageBackgroundViewModel(IAppCoreContext context, AppPage page, string pageId) : base(context, page, pageId)
        {
        }
    }
}
