/*
 * Builds the consent page from its AppPage payload, which supplies the text, an optional read-more
 * link and the keys Next uses to choose where to go. TapCheckCommand flips CanGoNext, and
 * NextCommand observes that flag to enable itself. Next dismisses the modal first and only then
 * navigates onward.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using AppCore.Interfaces;
using AppPagesModule;
using EventsApp.Core.Interfaces;
using Nostromo;
using Nostromo.Interfaces;
using ReactiveUI;

namespace EventsApp.Core
{
    /// <summary>
    /// The presence check-in's consent (shown modally): Next is enabled once the check is ticked
    /// and goes on to the survey to complete, else to the people page; Close only leaves.
    /// </summary>
    public class UserPresencePrivacyViewModel : BaseViewModel
    {
        private readonly AppPage _page;
        private readonly IPageNavigator _navigator;
        private readonly string _readMoreLink;

        public string PrivacyText { get; }
        public bool ShowReadMore => !string.IsNullOrWhiteSpace(_readMoreLink);

        private bool _canGoNext;
        public bool CanGoNext
        {
            get => _canGoNext;
            set => this.RaiseAndSetIfChanged(ref _canGoNext, value);
        }

        public ICommand TapCheckCommand { get; }
        public ICommand ReadMoreCommand { get; }
        public ICommand NextCommand { get; }

        public UserPresencePrivacyViewModel(IAppCoreContext context, AppPage page, IPageNavigator navigator) : base(context)
        {
            _page = page;
            _navigator = navigator;
            Title = page.Title;
            // A payload without this key gives empty text rather than null.
            PrivacyText = page.Payload["privacyPolicyText"]?.ToString() ?? string.Empty;
            _readMoreLink = page.Payload["privacyPolicyLink"]?.ToString();
            // This is a toggle, so unticking the check disables Next again.
            TapCheckCommand = ReactiveCommand.Create(() => { CanGoNext = !CanGoNext; });
            ReadMoreCommand = ReactiveCommand.Create(() => Container.Default.Resolve<IUserCommand>().OpenUri(_readMoreLink));
            // WhenAnyValue makes Next executable only while CanGoNext is true.
            NextCommand = ReactiveCommand.CreateFromTask(Next, this.WhenAnyValue(x => x.CanGoNext));
        }

        public Task Close() => _navigator.PopModalAsync();

        private async Task Next()
        {
            await _navigator.PopModalAsync();
            // A missing flag counts as false.
            var mustCompleteSurvey = _page.Payload["mustCompleteSurvey"]?.ToObject<bool>() ?? false;
            var survey = _page.Payload["survey"]?.ToString();
            // The survey is chosen only when it is required and its route is not blank. Otherwise
            // the route is peoplePage, which is null when the key is absent.
            var next = mustCompleteSurvey && !string.IsNullOrWhiteSpace(survey) ? survey : _page.Payload["peoplePage"]?.ToString();
            await Pages.NavigatePage(next, _navigator);
        }
    }
}
