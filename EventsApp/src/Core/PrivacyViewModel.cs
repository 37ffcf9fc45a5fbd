/*
 * Shows a privacy notice with accept, decline and read-more actions. The constructor fills the
 * labels from Catalog and the title and text from the privacy model. It also chooses the read-more
 * link: the model's own link, or a config value when the model has none. Accept and decline are
 * passed on to PrivacyModule, and accept also gets the step number this view was created with.
 */
using AppCore.Interfaces;
using EventsApp.Core.Modules.IModules;
using EventsWS.Core;
using EventsWS.Models;
using Nostromo;
using ReactiveUI;
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace EventsApp.Core
{
    public class PrivacyViewModel : BaseViewModel
    {
        #region Services & Properties
        /// <summary>
        /// Not assigned in this class; it must be set before AcceptCommand or DeclineCommand runs.
        /// </summary>
        public Modules.PrivacyModule PrivacyM { get; set; }
        #endregion

        #region Commands
        public ICommand AcceptCommand { get; set; }

        public ICommand DeclineCommand { get; set; }

        public ICommand ReadMoreCommand { get; set; }

        #endregion

        #region Bindings
        private string _privacyText;
        public string PrivacyText
        {
            get { return _privacyText; }
            set => this.RaiseAndSetIfChanged(ref _privacyText, value);
        }

        private string _acceptButton;
        public string AcceptButton
        {
            get => _acceptButton;
            set => this.RaiseAndSetIfChanged(ref _acceptButton, value);
        }


        private string _declineButton;
        public string DeclineButton
        {
            get => _declineButton;
            set => this.RaiseAndSetIfChanged(ref _declineButton, value);
        }

        private string _scrollToBtm;
        public string ScrollToBtm
        {
            get { return _scrollToBtm; }
            set => this.RaiseAndSetIfChanged(ref _scrollToBtm, value);
        }

        private string _readMore;
        public string ReadMore
        {
            get { return _readMore; }
            set => this.RaiseAndSetIfChanged(ref _readMore, value);
        }


        /// <summary>
        /// Empty means there is no link, which hides the read-more action through ShowReadMore.
        /// </summary>
        private string _readmorelink = "";

        private string _otherInfo;
        public string OtherInfo
        {
            get { return _otherInfo; }
            set => this.RaiseAndSetIfChanged(ref _otherInfo, value);
        }


        private bool _showReadMore;
        public bool ShowReadMore
        {
            get { return _showReadMore; }
            set => this.RaiseAndSetIfChanged(ref _showReadMore, value);
        }


        /// <summary>
        /// Not set anywhere in this class, so it keeps its default of false unless it is changed
        /// from outside.
        /// </summary>
        private bool _acceptEnabled;
        public bool AcceptEnabled
        {
            get => _acceptEnabled;
            set => this.RaiseAndSetIfChanged(ref _acceptEnabled, value);
        }

        /// <summary>
        /// Passed unchanged to PrivacyM.AcceptPrivacy; decline does not use it.
        /// </summary>
        int currentStep;
        #endregion

        public PrivacyViewModel(IAppCoreContext context, PrivacyModel privacy, int currentStep) : base(context)
        {
            AcceptButton = Catalog.GetValue("Accept");
            DeclineButton = Catalog.GetValue("Decline");
            ScrollToBtm = Catalog.GetValue("ScrollToBtm");
            ReadMore = Catalog.GetValue("ReadMore");
            OtherInfo = Catalog.GetValue("PrivacyOtherInfo");
            Title = privacy.Title;
            // The model's own link wins; for example, an empty LinkReadMore falls back to the
            // PRIVACY_READMORE_LINK config value.
            this._readmorelink = !string.IsNullOrEmpty(privacy.LinkReadMore) ? privacy.LinkReadMore : Config.GetConfigValue("PRIVACY_READMORE_LINK");
            ShowReadMore = !string.IsNullOrEmpty(this._readmorelink);
            this.currentStep = currentStep;

            PrivacyText = privacy.Text;

            AcceptCommand = ReactiveCommand.CreateFromTask(() => AcceptPrivacy());

            DeclineCommand = ReactiveCommand.CreateFromTask(() => DeclinePrivacy());

            ReadMoreCommand = ReactiveCommand.Create(() => ReadMorePrivacy());
        }


        async Task AcceptPrivacy()
        {
            await PrivacyM.AcceptPrivacy(currentStep);
        }

        async Task DeclinePrivacy()
        {
            await PrivacyM.DeclinePrivacy();
        }

        /// <summary>
        /// Opens the link only when it starts with "http:" or "https:", ignoring case; any other
        /// link does nothing. The user-command service is resolved from the default container each
        /// time this runs.
        /// </summary>
        void ReadMorePrivacy()
        {
            string httpPrefix = "http:";
            string httpsPrefix = "https:";

            if (_readmorelink.StartsWith(httpPrefix, StringComparison.OrdinalIgnoreCase) ||
                _readmorelink.StartsWith(httpsPrefix, StringComparison.OrdinalIgnoreCase))
            {
                Nostromo.Container.Default.Resolve<Interfaces.IUserCommand>().OpenUri(_readmorelink);
            }
        }
    }
}
