/*
 * Lists lead contact events and visits, newest first, with a type filter and a free-text search.
 * Appearing loads the events through LeadModule and maps each one into a cell view model. Each
 * cell's command opens the detail page in edit mode, and all cells are kept in _allItems.
 * TextChanged narrows that list by Filter and by the search text into Source. Picking a filter
 * from the action sheet sets Filter, and the subscription made in Load then reruns TextChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using Acr.UserDialogs;
using AppCore.Interfaces;
using AppPagesModule;
using ModernHttpClient;
using MvvmHelpers;
using Newtonsoft.Json.Linq;
using Nostromo;
using Plugin.Media;
using Plugin.Media.Abstractions;
using ReactiveUI;
using SqlRepoEngine;
using UIPagesModule;
using static EventsApp.Core.LeadGenerationModule;

namespace EventsApp.Core
{
	public class LeadEventsListViewModel : BaseSearchViewModel
	{
		public LeadGenerationModule LeadModule { get; set; }
		public System.Windows.Input.ICommand FilterListCommand { get; set; }
		public IRestAppModule Rest { get; set; }

		public IFilePicker FilePicker { get; set; }
		// Source degli oggetti da visualizzare in lista
		ExtraObservableCollection<LeadContactEventCellViewModel> _source = new ExtraObservableCollection<LeadContactEventCellViewModel>();
		public ExtraObservableCollection<LeadContactEventCellViewModel> Source
		{
			get => _source;
			set => this.RaiseAndSetIfChanged(ref _source, value);
		}

		/// <summary>
		/// Holds the full unfiltered list, which is replaced on every Appearing.
		/// </summary>
		List<LeadContactEventCellViewModel> _allItems = new List<LeadContactEventCellViewModel>();
		bool _showOnlyMyProjects;
		public bool ShowOnlyMyProjects
		{
			get => _showOnlyMyProjects;
			set => this.RaiseAndSetIfChanged(ref _showOnlyMyProjects, value);
		}


		string _moduleId;
		string _businessCardId;
		/// <summary>
		/// Supplies the survey page names under the "surveyEvent" and "surveyVisit" keys.
		/// </summary>
		JObject _payload;

		public LeadEventsListViewModel(IAppCoreContext context, string title, string moduleId, JObject payload, string  businessCardId = null) : base(context)
		{
			Title = title;
			_moduleId = moduleId;
			_businessCardId = businessCardId;
			_payload = payload;

			FilterListCommand = ReactiveCommand.CreateFromTask(FilterList);
		}

		public override void Load()
		{
			base.Load();

			SearchPlaceholder = Catalog.GetValue("Search");

			// WhenAnyValue emits the current value on subscribe and again on every Filter change,
			// reapplying the current SearchText.
			this.WhenAnyValue(m => m.Filter).Subscribe(n =>
			 {
				 TextChanged(SearchText);
			 });
		}
		public override async Task Appearing()
		{
			await base.Appearing();

			using (UserDialogs.Instance.Loading(""))
			{
				var ci = new System.Globalization.CultureInfo(Catalog.GetLanguage());

				await Task.Run(async () =>
				{
					var list = await LeadModule.GetLeadEvents(_moduleId, _businessCardId);
					// The ordering compares the raw StartDate values returned by GetLeadEvents,
					// before they are parsed. Each cell's command captures its own event p.
					_allItems = list.OrderByDescending(o => o.StartDate).Select(p => new LeadContactEventCellViewModel()
					{
											  CorrelationId = p.CorrelationId,
											  PlaceName = p.PlaceName,
											  ContactSurname = p.ContactSurname,
											  ContactName = p.ContactName,
											  StartDate = TimeToString.ToDateTime(p.StartDate),
											  EndDate = TimeToString.ToDateTime(p.EndDate),
											  EventType = p.EventType,
											  ItemCommand = ReactiveCommand.CreateFromTask(() => { return NavToDetail(p); }),
											  DateFormat = TimeToString.GetDateFormatFromLanguage(Catalog.GetLanguage()),
											  TimeFormat = TimeToString.GetTimeFormatFromLanguage(Catalog.GetLanguage()),
											  SurveyCompleted = p.SurveyCompleted
										  }).ToList();
				});

				// Shows every item of the current filter, with no search text applied.
				TextChanged("");
			}
		}


		async Task NavToDetail(LeadContactEvent contactEvent)
		{
			var loader = UserDialogs.Instance.Loading("");
			try
			{
				var card = await LeadModule.GetBusinessCard(_moduleId, contactEvent.BusinessCardId);
				// A missing key yields null, which the detail page reports as "NoSurvey" when a
				// survey is requested.
				string survey = _payload.GetValue(contactEvent.EventType == LeadContactEventType.Event ? "surveyEvent" : "surveyVisit")?.ToString();

				// The loader is closed before the page push; setting it to null stops the finally
				// block from disposing it a second time.
				loader.Dispose();
				loader = null;

				// In edit mode the detail constructor takes the type from contactEvent, so the
				// Event argument passed here has no effect.
				await Navigator.PushAsync(Build.ViewModel(() => new LeadEventDetailViewModel(Context, card, _moduleId, contactEvent, true, LeadContactEventType.Event, survey)));
			}
			finally
			{
				loader?.Dispose();
			}
		}

		public enum FilterEnum
		{
			All,
			Events,
			Visits
		}

		List<LeadContactEventCellViewModel> _filteredList;

		public override void TextChanged(string t)
		{
			switch (Filter)
			{
				case FilterEnum.Events:
					_filteredList = _allItems.Where(e => e.EventType == LeadContactEventType.Event).ToList();
					break;

				case FilterEnum.Visits:
					_filteredList = _allItems.Where(e => e.EventType == LeadContactEventType.Visit).ToList();
					break;

				case FilterEnum.All:
				default:
					_filteredList = _allItems.ToList();
					break;

			}

			// The search is a case-insensitive substring match over Title, names and place joined
			// without separators, so a match can span fields, e.g. "annarossi".
			Source.ReplaceRange(_filteredList.Where(p => (p.Title + (p.ContactName ?? "") + (p.ContactSurname ?? "") + (p.PlaceName ?? "")).ToLower().Contains(t.ToLower())));
		}

		async Task FilterList()
		{
			// Each option only sets Filter, and the Load subscription refreshes the list; Cancel
			// leaves the filter unchanged.
			UserDialogs.Instance.ActionSheet(new ActionSheetConfig()
			{
				Options = new List<ActionSheetOption>()
				{
					new ActionSheetOption(Catalog.GetValue("All"), () =>
					{
						Filter = FilterEnum.All;
					}),
					new ActionSheetOption(Catalog.GetValue("Events"), () =>
						{
							Filter = FilterEnum.Events;
						}),
					new ActionSheetOption(Catalog.GetValue("Visit"), () =>
						{
							Filter = FilterEnum.Visits;
						})
				},
				Cancel = new ActionSheetOption(Catalog.GetValue("Cancel"))
			});
		}

		private FilterEnum _filter;

		public FilterEnum Filter
		{
			get => _filter;
			set => this.RaiseAndSetIfChanged(ref _filter, value);
		}
	}
}
