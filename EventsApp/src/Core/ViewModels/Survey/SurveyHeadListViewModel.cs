/*
 * Lists the survey heads for one survey and lets the user open an existing one or create a new
 * one. The survey id comes from the page payload or falls back to the page id. LoadData fetches
 * the heads from SurveyHeadModule and maps each one to a Cell for the list. The first load waits
 * for the first Appearing after Load, and later page updates trigger silent reloads. Opening or
 * creating a survey builds a new SurveyService, which takes over the display from there.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using AppCore;
using AppCore.Interfaces;
using EventsApp.API;
using EventsApp.Core.ViewModels.Events;
using EventsApp.es;
using ReactiveUI;

namespace EventsApp.Core.ViewModels.Survey
{
    public class SurveyHeadListViewModel : BaseViewModel
    {
		#region Properties and Members
		
		public AppPagesModule.AppPagesModule AppPages { get; set; }

		private IEnumerable<object> dataSource;

		public readonly ReactiveCommand<Cell, Unit> ShowItemCommand;
		public readonly ReactiveCommand<Unit, Unit> NewItemCommand;
		private bool isRefreshing;

		CultureInfo cui;

		SurveyService surveyService;

		/// <summary>
		/// One list row: the survey head plus four preview strings shown in the row, each raising
		/// change notifications.
		/// </summary>
		public class Cell : ReactiveObject
		{
			private EventsApp.API.SurveyHead item;
			public EventsApp.API.SurveyHead Item 
			{ 
				get
				{
					return item;
				}
				set
				{
					this.RaiseAndSetIfChanged(ref item, value);
				}
			}

			private string previewItem1;
			public string PreviewItem1
			{
				get
				{
					return previewItem1;
				}
				set
				{
					this.RaiseAndSetIfChanged(ref previewItem1, value);
				}
			}

			private string previewItem2;
			public string PreviewItem2
			{
				get
				{
					return previewItem2;
				}
				set
				{
					this.RaiseAndSetIfChanged(ref previewItem2, value);
				}
			}

			private string previewItem3;
			public string PreviewItem3
			{
				get
				{
					return previewItem3;
				}
				set
				{
					this.RaiseAndSetIfChanged(ref previewItem3, value);
				}
			}

			private string previewItem4;
			public string PreviewItem4
			{
				get
				{
					return previewItem4;
				}
				set
				{
					this.RaiseAndSetIfChanged(ref previewItem4, value);
				}
			}
		}
		/// <summary>
		/// Reports false while any load has IsRefreshing set.
		/// </summary>
		public override bool ShouldHandlePageUpdates { 
			get
			{
				return !isRefreshing;
			}
		}

		public IEnumerable<object> DataSource
		{
			get
			{
				return dataSource;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref dataSource, value);
			}
		}

		/// <summary>
		/// Pull-to-refresh entry point. LoadData already catches its own errors, so the catch here
		/// only covers anything escaping from it; the finally leaves IsRefreshing false either way.
		/// </summary>
		public async Task ReloadData()
		{
			try
			{
				IsRefreshing = true;
				await LoadData();
			}
			catch (Exception ex)
			{
				//Ignore any loader problem
				return;
			}
			finally
			{
				IsRefreshing = false;
			}
		}

		public ICommand RefreshCommand { get; set; }

		public bool IsRefreshing
		{
			get => isRefreshing;
			set => this.RaiseAndSetIfChanged(ref isRefreshing, value);
		}
        #endregion

        public SurveyHeadListViewModel(IAppCoreContext context, AppPagesModule.AppPage page, string pageId) : base(context)
        {
			#region First initializations
			IsRefreshing = false;
			RefreshCommand = ReactiveCommand.Create(() => ReloadData());
			// Opens the tapped survey with no loader, since nothing is loading at that point.
			ShowItemCommand = ReactiveCommand.CreateFromTask<Cell>(cell =>
			{
				displaySurvey(cell.Item, null);
				return Task.CompletedTask;
			});
			// The loader shown here is handed to displaySurvey on success and is only disposed
			// here when CreateNew or the display throws.
			NewItemCommand = ReactiveCommand.CreateFromTask(async () =>
			{
				var loader = Acr.UserDialogs.UserDialogs.Instance.Loading("");
				try
				{
					var head = await Context.ResolveModule<EventsApp.API.SurveyHeadModule>().CreateNew(getSurveyId());
					displaySurvey(head, loader);
				}
				catch (Exception ex)
				{
					loader.Dispose();
					await Acr.UserDialogs.UserDialogs.Instance.AlertAsync(ex.Message);
				}
			});

			cui = CultureInfo.CurrentCulture;
			#endregion
		}

		void displaySurvey(EventsApp.API.SurveyHead head, IDisposable loaderDisposable)
		{
			// Each call replaces the stored SurveyService with a new one built for this head,
			// passing along the optional loader.
			surveyService = new SurveyService(Context, Page, Navigator, Context.ResolveModule<IRestAppModule>(), Context.ResolveModule<ILocalMachineAppModule>(), Catalog, null, Context.ResolveModule<NavigationPages>(), head, loaderDisposable);
        }

        private string getSurveyId()
        {
	        // Prefers the payload's "moduleId" entry; if Page, Payload or that entry is null,
	        // PageId is used. For example, a payload {"moduleId": 42} yields "42".
	        string surveyId = Page?.Payload?["moduleId"]?.ToString() ?? PageId;
	        return surveyId;
        }

        protected Cell ConvertItemToCellViewModel(EventsApp.API.SurveyHead item)
		{
			var obj = new Cell();
			obj.Item = item;
			obj.PreviewItem1 = "#" + item.Progressive;
			obj.PreviewItem2 = "";
			obj.PreviewItem3 = "";
			// The stored timestamp is converted to local time and formatted with the "f" pattern
			// (long date, short time) of the culture captured in the constructor.
			DateTime ts = Timestamp.ToDateTime(item.LastUserUpdateTs);
			ts = ts.ToLocalTime();
			obj.PreviewItem4 = ts.ToString("f", cui.DateTimeFormat);
			return obj;
		}

		protected override void whenAttached(System.Reactive.Disposables.CompositeDisposable subs)
		{
			base.whenAttached(subs);
			// Page updates reload in silent mode, so a failure there neither alerts nor pops the
			// page.
			subs.Add(this.pageUpdated.Subscribe(async x =>
			{
				await LoadData(true);
			}));
		}

		public override void Load()
		{
	        base.Load();
			// Arms a one-time load for the next Appearing, so the fetch happens when the page is
			// shown rather than during Load.
			first = true;
		}

		bool first;
		public override async Task Appearing()
		{
			if (first)
			{
				first = false;
				await LoadData();
			}

			await base.Appearing();
		}

		async Task LoadData(bool silent = false)
		{
			try
			{
				IsRefreshing = true;
				// Select is lazy, so Cell objects are created each time DataSource is enumerated
				// rather than once here.
				DataSource = (await Context.ResolveModule<EventsApp.API.SurveyHeadModule>().FetchItems(getSurveyId())).Select(ConvertItemToCellViewModel);
			}
			catch (Exception ex)
			{
				// On an interactive load failure, the user gets a localized error and the page is
				// popped from the navigation stack.
				if (!silent)
				{
					await Acr.UserDialogs.UserDialogs.Instance.AlertAsync(Catalog.GetValue("ErrorPageCreation"));
					await this.Navigator.PopAsync();
				}
            }
			finally
			{
				IsRefreshing = false;
			}
		}
	}
}
