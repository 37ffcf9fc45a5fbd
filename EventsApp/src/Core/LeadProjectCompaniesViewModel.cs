/*
 * Shows the user's companies from LeadModule.MyCompanies as a tappable list and starts an
 * opportunity request for the tapped company. Each cell's command passes the company name and id
 * to OpenProject, which renames the shared project and hands it to an OpportunitiesManager.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using System.Windows.Input;
using Acr.UserDialogs;
using AppCore.DeferredAppContentModule;
using AppCore.Interfaces;
using MvvmHelpers;
using Nostromo;
using Nostromo.Navigation;
using ReactiveUI;

namespace EventsApp.Core
{
    public class LeadProjectCompaniesViewModel : BaseViewModel
    {
        private string                 _eventId;
        private ProjectModel           _project;
        public  IRestAppModule         Rest         { get; set; }
        public  DeferredAppContentModule Content      { get; set; }
        public  IFilePicker            FilePicker   { get; set; }
        public  LeadGenerationModule   LeadModule   { get; set; }

        public ExtraObservableCollection<BaseCellViewModel> Source {
            get { return _source; }
            set { this.RaiseAndSetIfChanged(ref _source, value); }
        }
        private ExtraObservableCollection<BaseCellViewModel> _source = new ExtraObservableCollection<BaseCellViewModel>();

        public LeadProjectCompaniesViewModel(IAppCoreContext context, string eventId, ProjectModel project) : base(context)
        {
            Title    = Catalog.GetValue("CreateProject");
            _eventId = eventId;
            _project = project;
        }

        public override void Load()
        {
            base.Load();
        }
        
        public override async Task Appearing()
        {
            await base.Appearing();
            using (UserDialogs.Instance.Loading(""))
            {
                // Each dictionary value is the company name that is displayed, and its key is the
                // company id. The cell command captures both.
                Source.ReplaceRange(LeadModule.MyCompanies.Select(i => new TextCellViewModel { Title = i.Value,  ItemCommand = ReactiveCommand.CreateFromTask(async () => { await OpenProject(i.Value, i.Key); }) }));
            }
        }

        private async Task OpenProject(string projTitle, string companyId)
        {
            using (UserDialogs.Instance.Loading(""))
            {
                // The same _project instance is reused for every tap, so its Title ends up as the
                // name of the most recently chosen company.
                _project.Title = projTitle;
                var opManager = new OpportunitiesManager(companyId, _eventId, Catalog, Context, Rest, Navigator, Content, FilePicker, _project, false);

                var result = await opManager.RequestOpportunity();
                
                // A false result from RequestOpportunity is shown to the user as a localized
                // alert. The loading indicator stays up until the request finishes.
                if (!result)
                {
                    UserDialogs.Instance.Alert(Catalog.GetValue("NoOpportunityAvailable"));
                }
            }
        }
    }
}
