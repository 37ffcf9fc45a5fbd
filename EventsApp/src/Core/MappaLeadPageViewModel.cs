/*
 * Specializes the shared map page for lead pins. Each PinModel becomes a MapPin. Selecting a pin
 * fills a subtitle and a fixed image string. Opening the detail pushes a business-card page built
 * from the selected pin id and the JSON payload kept from construction. OpenDetail reads
 * _idSelectedPin from the base class, so it targets whichever pin the base last recorded as
 * selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AppCore.Interfaces;
using EventsApp.Core.Interfaces;
using Newtonsoft.Json.Linq;
using Nostromo;
using Nostromo.Navigation;
using ReactiveUI;

namespace EventsApp.Core
{
	public class MappaLeadPageViewModel : MappaPageViewModel
	{
		string detailSubtitle;
		public string DetailSubtitle
		{
			get
			{
				return detailSubtitle;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref detailSubtitle, value);
			}
		}

		JObject _payload = new JObject();

		public MappaLeadPageViewModel(IAppCoreContext context, List<PinModel> items, JObject payload = null) : base(context, items)
		{
			Title =Catalog.GetValue("Mappa");
			// A null payload is replaced by an empty JObject, so the detail page never receives
			// null from this constructor.
			_payload = payload ?? new JObject();
		}

		public override void SetMapPins(List<PinModel> items)
		{
			// A pin without its own color falls back to the theme primary color as a hex string.
			// Position and CorrelationId are copied so a tapped pin can be matched back to its
			// PinModel.
			MapPins = new List<MapPin>(
				items.Select(i =>
					new MapPin
					{
						Color = i.Color ?? ColorModule.GetHexColorString(ColorTheme.PrimaryColor),
						Lat = i.Lat,
						Lon = i.Lon,
						CorrelationId = i.CorrelationId
					}).ToList()
			);
		}

		public override void UpdatePinDetail(string correlationId)
		{
			// The base call runs first so its detail state is in place. DetailSubtitle then comes
			// from the first item whose CorrelationId matches.
			base.UpdatePinDetail(correlationId);
			var detail = items.FirstOrDefault(i => i.CorrelationId == correlationId);
			DetailSubtitle = detail.Subtitle;
			DetailImage = "[[fas-id-card]]";
		}

		public override async Task OpenDetail()
		{
			var detail = items.FirstOrDefault(i => i.CorrelationId == _idSelectedPin);
			var cardObs = new System.Reactive.Subjects.Subject<int>();
			// A fresh Subject<int> is handed to the detail view model along with false as the last
			// argument; nothing here subscribes to it.
			await Navigator.PushAsync(Build.ViewModel<LeadBusinessCardDetailViewModel>(() => new LeadBusinessCardDetailViewModel(Context, _idSelectedPin, _payload, cardObs, false)));


		}

	}
}
