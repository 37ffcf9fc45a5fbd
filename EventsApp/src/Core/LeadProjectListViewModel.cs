/*
 * Loads the lead projects of one event, shows them as searchable cells and offers share or edit
 * actions for a tapped project. Each Appearing fetches again through RefreshOpportunities, which
 * rebuilds _allItems newest first and resets the filter. TextChanged then copies the matching
 * cells into Source. Both action-sheet options build an OpportunitiesManager and pass
 * RefreshOpportunities to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using AppCore.DeferredAppContentModule;
using AppCore.Interfaces;
using MvvmHelpers;
using Nostromo;
using Nostromo.Navigation;
using ReactiveUI;
using Nostromo.Interfaces;
using System.Globalization;

namespace EventsApp.Core
{
    public class LeadProjectListViewModel : BaseSearchViewModel
    {
        private string _eventId;
        public  LeadGenerationModule    LeadModule      { get; set; }
        public  IRestAppModule          Rest            { get; set; }
        public  DeferredAppContentModule Content         { get; set; }
        public  IFilePicker             FilePicker      { get; set; }
        /// <summary>
        /// Starts as an empty list, so a search before the first load leaves Source untouched
        /// instead of failing.
        /// </summary>
        private List<LeadProjectListCellViewModel> _allItems = new List<LeadProjectListCellViewModel>();
        public ExtraObservableCollection<LeadProjectListCellViewModel> Source
        {
            get { return _source; }
            set { this.RaiseAndSetIfChanged(ref _source, value); }
        }
        private ExtraObservableCollection<LeadProjectListCellViewModel> _source = new ExtraObservableCollection<LeadProjectListCellViewModel>();

        public bool ShowOnlyMyProjects
        {
            get { return _showOnlyMyProjects; }
            set { this.RaiseAndSetIfChanged(ref _showOnlyMyProjects, value); }
        }

        private bool _showOnlyMyProjects;

        public LeadProjectListViewModel(IAppCoreContext context, string title, string eventId) : base(context)
        {
            Title    = title;
            _eventId = eventId;
        }

        public override void Load()
        {
            base.Load();
            SearchPlaceholder = Catalog.GetValue("Search");
        }

        public override async Task Appearing()
        {
            await base.Appearing();
            using (UserDialogs.Instance.Loading())
                await RefreshOpportunities();
        }
        
        private async Task RefreshOpportunities()
        {
            // Creation dates are formatted with the short date pattern ("d") of the catalog's
            // language instead of the current thread culture.
            var culture   = new CultureInfo(Catalog.GetLanguage());
            var opps      = await LeadModule.GetLeadProjects(_eventId);
            // Each cell's command captures its own ProjectModel, so tapping a cell opens the
            // action sheet for that project. Sorting by LastUpdate puts the most recently changed
            // projects first.
            _allItems  = opps.OrderByDescending(o => o.LastUpdate).Select(p => new LeadProjectListCellViewModel { CorrelationId = p.CorrelationId, BusinessCardId = p.Businesscard, Title = p.Title, ProjectCreatorName = p.ProjectCreatorName, ProjectSubjectName = p.ProjectSubjectName, ProjectSubjectCompany = p.ProjectSubjectCompany, ItemCommand = ReactiveCommand.CreateFromTask(() => NavToDetail(p)), ProjectCreationDate = p.Created.ToString("d", culture), User = p.User}).ToList();
            TextChanged("");
        }

        private async Task NavToDetail(ProjectModel project)
        {
            var buttons = new List<ActionSheetOption>();
            
            // The share option only constructs the manager with the boolean argument true. The
            // edit option passes false and then awaits RequestOpportunity.
            buttons.Add(new ActionSheetOption(Catalog.GetValue("ShareOpportunityPdf"), () => { new OpportunitiesManager(project.Company, _eventId, Catalog, Context, Rest, Navigator, Content, FilePicker, project, true, RefreshOpportunities); }));
            buttons.Add(new ActionSheetOption(Catalog.GetValue("EditOpportunity"),     async () => {
                var opManager = new OpportunitiesManager(project.Company, _eventId, Catalog, Context, Rest, Navigator, Content, FilePicker, project, false, RefreshOpportunities);
                await opManager.RequestOpportunity();
            }));

            UserDialogs.Instance.ActionSheet(new ActionSheetConfig
            {
                Options = buttons,
                Cancel  = new ActionSheetOption(Catalog.GetValue("Cancel"))
            });
        }

        public override void TextChanged(string t)
        {
            // When _allItems is empty or null, Source is left as it was rather than cleared.
            if (_allItems?.Any() == true)
            {
                // Case-insensitive substring match over title, creator, subject name and subject
                // company, with null parts treated as empty. For example, "smi" matches a project
                // whose creator name contains "Smith".
                var items = _allItems.Where(p => (p.Title + (p.ProjectCreatorName ?? "") + (p.ProjectSubjectCompany ?? "") + (p.ProjectSubjectName ?? "") + (p.ProjectSubjectCompany ?? "")).ToLower().Contains(t.ToLower()))?.ToList() ?? new List<LeadProjectListCellViewModel>();
                Source.ReplaceRange(items);
            }
        }
    }
}
