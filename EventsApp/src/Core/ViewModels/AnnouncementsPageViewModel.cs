/*
 * Two view models: the announcements list and a single announcement. The list turns each
 * announcement into a cell in Load. Appearing refetches on every return except the first, because
 * the first display uses the announcements handed to the constructor. Tapping a cell either
 * follows its RouteTo through Pages or pushes the detail view model.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using AppAnnouncementsModule;
using AppCore.Interfaces;
using AppPagesModule;
using Nostromo;
using ReactiveUI;

namespace EventsApp.Core.ViewModels
{
    /// <summary>
    /// An announcement row (AnnouncementCellView): a tap opens its route, or its detail page.
    /// </summary>
    public class AnnouncementCellViewModel : BaseCellViewModel
    {
        public string DayDate { get; set; }
        public string AnnouncementNumber { get; set; }
        public string Description { get; set; }
        public string Link { get; set; }
        public bool HasVideoLink => !string.IsNullOrEmpty(Link);
        /// <summary>
        /// Constant true, whether or not the announcement has a RouteTo.
        /// </summary>
        public bool HasRoute => true;
        public ICommand TapLinkCommand { get; set; }
        public ICommand TapArrowCommand { get; set; }
    }

    /// <summary>
    /// The announcements of a module, newest first; shown again (from the module's cache or the
    /// server) each time the page comes back.
    /// </summary>
    public class AnnouncementsPageViewModel : BaseViewModel
    {
        /// <summary>
        /// Assigned from outside and read only in Appearing, so it must be set before the page
        /// appears a second time.
        /// </summary>
        public AppAnnouncementModule AnnModule { get; set; }

        private readonly AppPage _page;
        private IEnumerable<Announcement> _announcements;
        /// <summary>
        /// Stays true until the first Appearing completes, so the constructor's list is not fetched
        /// again straight away.
        /// </summary>
        private bool _first = true;

        private DynamicListSource _dynControls;
        public DynamicListSource DynControls
        {
            get => _dynControls;
            set => this.RaiseAndSetIfChanged(ref _dynControls, value);
        }

        public AnnouncementsPageViewModel(IAppCoreContext context, AppPage page, IEnumerable<Announcement> announcements) : base(context)
        {
            _page = page;
            // A null list becomes empty, so Load shows an empty page.
            _announcements = announcements ?? new Announcement[0];
            Title = page.Title;
        }

        public override void Load()
        {
            base.Load();
            // Each Load builds a new source and replaces the whole list, which raises a change for
            // the view.
            DynControls = new DynamicListSource(_announcements.Select(ToCell).ToList());
        }

        public override async Task Appearing()
        {
            await base.Appearing();
            if (!_first)
            {
                // The payload must carry "moduleId"; without it, ToString is called on null and
                // throws.
                _announcements = await AnnModule.FetchAnnouncements(_page.Payload["moduleId"].ToString(), false);
                Load();
            }
            // Cleared after the check, so only the first appearance skips the refetch.
            _first = false;
        }

        private BaseCellViewModel ToCell(Announcement announcement)
        {
            var culture = Pages.GetCultureInfoForChannel();
            var cell = new AnnouncementCellViewModel
            {
                Title = announcement.Title,
                RouteTo = announcement.RouteTo,
                DayDate = announcement.Date.ToLocalTime().ToString("D", culture),
                AnnouncementNumber = announcement.Title ?? string.Empty,
                Description = announcement.Description,
                Link = announcement.Link
            };
            // The link goes through the same route navigation as RouteTo.
            cell.TapLinkCommand = ReactiveCommand.CreateFromTask(() => Pages.NavigatePage(announcement.Link, Navigator));
            // The arrow and the row tap share one command: an announcement without a RouteTo opens
            // the detail page, otherwise its route.
            cell.TapArrowCommand = cell.ItemCommand = ReactiveCommand.CreateFromTask(() => string.IsNullOrEmpty(announcement.RouteTo)
                ? Navigator.PushAsync(Build.ViewModel(() => new AnnouncementDetailViewModel(Context, announcement)))
                : Pages.NavigatePage(announcement.RouteTo, Navigator));
            return cell;
        }
    }

    /// <summary>
    /// One announcement in full; its link opens on tap.
    /// </summary>
    public class AnnouncementDetailViewModel : BaseViewModel
    {
        public string Description { get; }
        public string Link { get; }
        public bool HasVideoLink => !string.IsNullOrEmpty(Link);
        public ICommand TapLinkCommand { get; }

        public AnnouncementDetailViewModel(IAppCoreContext context, Announcement announcement) : base(context)
        {
            Title = announcement.Title;
            Description = announcement.Description;
            Link = announcement.Link;
            // Opens the link the same way the list cell does.
            TapLinkCommand = ReactiveCommand.CreateFromTask(() => Pages.NavigatePage(Link, Navigator));
        }
    }
}
