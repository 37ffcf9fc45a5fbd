/*
 * Builds an agenda list page from a set of events and the user's booked event ids, with the layout
 * driven by the page payload. When "grouped" is set, Load makes one text cell per local calendar
 * day. Each day cell carries its date as a route, and NavigateTo turns that route back into a date
 * and opens an EventsPageViewModel holding only that day's events. Otherwise Load makes one event
 * cell per event, with optional separators between them. Appearing then fetches the bookings off
 * the UI context and refreshes the booked flags on those cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AppCore.Interfaces;
using System.Windows.Input;
using Nostromo.Defines;
using System.Threading.Tasks;
using EventsWS;
using AppCore;
using ReactiveUI;
using Nostromo.Helpers;
using Newtonsoft.Json.Linq;
using Plugin.Media.Abstractions;
using Acr.UserDialogs;
using EventsApp.Core.Interfaces;
using AppPagesModule;
using Plugin.Media;
using AppCore.AppCoreModule;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using AppCore.ContentManager.AppContentModule;
using AppCore.AuthRestModule.AppCrmModule.Model;
using AppCore.AuthRestModule.AppCrmModule;

namespace EventsApp.Core
{
	public class AgendaPageViewModel : ListBaseViewModel
	{
		AppPage _page;
		IEnumerable<AgendaEvent> _events;
		IEnumerable<string> _booking;

		private List<BaseCellViewModel> dataList;
		private EventHelper _eventHelper;

		private DynamicListSource _dynControls;
		public DynamicListSource DynControls
		{
			get => _dynControls;
			set => this.RaiseAndSetIfChanged(ref _dynControls, value);
		}

		public string Title
		{
			get
			{
				return _page.Title;
			}
		}

		public AppAgendaEventsModule.AppAgendaEventsModule AgendaModule { get; set; }

		public AgendaPageViewModel(IAppCoreContext context, AppPage page, IEnumerable<AgendaEvent> events, IEnumerable<string> booking) : base(context)
		{
			_page = page;
			_events = events;
			_booking = booking;

			_eventHelper = new EventHelper(context, Catalog);

			// The separator flag is read once here; the other separator settings are read only in
			// Load, and only when this flag is true.
			_showSeparator = _page.Payload["showSeparator"]?.Value<bool>() ?? false;
		}

		bool _showSeparator;
		float _separatorHeight;
		int _separatorPadding;
		string _separatorColor;
		string _separatorBackgroundColor;

		public override void Load()
		{
			base.Load();

			dataList = new List<BaseCellViewModel>();

			if (_showSeparator)
			{
				// The payload height is divided by the screen density and floored at 1. For
				// example, 6 at density 3 gives 2, and a missing value gives 0, which becomes 1.
				_separatorHeight = Math.Max((_page.Payload["cellHeight"]?.Value<float>() ?? 0) / Measures.Density, 1);
				_separatorPadding = _page.Payload["paddingH"]?.Value<int>() ?? 0;
				// When a key is absent, the fallback is the literal key name string.
				_separatorColor = _page.Payload["backgroundColor"]?.Value<string>() ?? "backgroundColor";
				_separatorBackgroundColor = _page.Payload["separatorBackgroundColor"]?.Value<string>() ?? "separatorBackgroundColor";
			}

			if (_page.Payload["grouped"]?.Value<bool>() ?? false)
			{
				//create grouped lists
				var dateGroupList = _events
						.GroupBy(s => new { date = new DateTime(s.Start.ToLocalTime().Year,
													   s.Start.ToLocalTime().Month,
													   s.Start.ToLocalTime().Day) })
						.OrderBy(p => p.Key.date)
						.Select(g => g.Key.date);

				var dik = CreateCellListFromEvents(dateGroupList);
				foreach (var x in dik)
				{
					dataList.Add(ConvertCellToVM(JToken.FromObject(x)));
				}
			}
			else
			{
				//create inline list of titles
				var el = CreateEventCellListFromEvents(_events);
				foreach (var x in el)
				{
					dataList.Add(x);
				}
			}

			DynControls = new DynamicListSource(dataList);
		}

		public override async Task Appearing()
		{
			using (var load = UserDialogs.Instance.Loading())
			{
				_eventHelper.SetNavigator(Navigator);

				// Booking refresh only applies to the inline list, because only it contains
				// EventCellViewModel cells.
				if (!(_page.Payload["grouped"]?.Value<bool>() ?? false))
				{
					// The fetch is awaited so the calling thread stays free. Task.Run keeps the
					// work off the captured context while the result is awaited.
					_booking = await Task.Run(() => AgendaModule.FetchBookingEvents(Context.UserIdentity.UserIdentifier));
					UpdateDataList();
				}

				await base.Appearing();
			}
		}

		private void UpdateDataList()
		{
			foreach (var cell in dataList)
			{
				if (cell is EventCellViewModel ecell)
				{
					// A cell is marked booked only when the booking list exists and contains its
					// id; a null list clears every flag.
					ecell.IsBooked = _booking?.Contains(ecell.EventId) == true;
				}
			}
		}

		private IEnumerable<ListCellObject> CreateCellListFromEvents(IEnumerable<DateTime> dateGroupList)
		{
			// Day titles use the long date pattern of the channel's culture.
			var cultureInfo = Pages.GetCultureInfoForChannel();

			var res = new List<ListCellObject>();
			int i = 0;
			foreach (var date in dateGroupList)
			{
				res.Add(new ListCellObject
				{
					title = date.ToString("D", cultureInfo.DateTimeFormat),
					cellType = "text",
					payload = new TextCellPayload
					{
						textColor = ColorTheme.PrimaryColor.ToString(),
						showArrow = false
					},
					ordine = i++,
					routeTo = date.ToString("O"),
					backgroundColor = ColorTheme.AlternativeBackgroundColor.ToString()
				});
			}
			return res;

		}

		private IEnumerable<BaseCellViewModel> CreateEventCellListFromEvents(
				IEnumerable<AgendaEvent> events)
		{

			int i = 1;
			var res = new List<BaseCellViewModel>();
			foreach (var cd in events)
			{
				res.Add(_eventHelper.GetNewFilledEventCell(cd, _booking));
				// The counter starts at 1, so no separator follows the last event. For example,
				// three events give event, separator, event, separator, event.
				if (_showSeparator && i != events.Count())
					res.Add(new ListSeparatorViewModel
					{
						BackgroundColor = _separatorColor,
						SeparatorBackgroundColor = _separatorBackgroundColor,
						HorizontalPadding = _separatorPadding,
						CellHeight = _separatorHeight
					});
				i++;
			}

			return res;
		}

		protected override async Task NavigateTo(string route, string buttonId, string overrideChannel, string buttonTitle = "")
		{
			if (!string.IsNullOrEmpty(route))
			{
				using (var load = UserDialogs.Instance.Loading(""))
				{
					// The route is the round-trip date string set on a day cell, so only its date
					// part is compared with each event's local start date.
					var ndt = DateTime.Parse(route);

					var res = _events
							.Where(p => p.Start.ToLocalTime().Date == ndt.Date); ;

					var page = Nostromo.Build.ViewModel(
					()
					=> new EventsPageViewModel(Context,
												res,
												_booking,
												_page));

					if (page != null)
					{
						// The loading dialog is closed before the push so it does not stay over
						// the new page.
						load.Dispose();
						await Navigator.PushAsync(page);
					}
					else
					{
						await Task.Delay(2000);
					}

				}
			}
		}
	}
}
