/*
 * Specializes the shared map page for venues. Pins get the theme primary color when their own is
 * missing, and the selected pin shows a fixed image string. The detail opens through page routing
 * with a "ven," prefixed id, and the external map opens at the venue's address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AppCore.Interfaces;
using EventsApp.Core.Interfaces;
using Nostromo;
using Nostromo.Navigation;

namespace EventsApp.Core
{
	public class MappaVenuesPageViewModel : MappaPageViewModel
	{
		public MappaVenuesPageViewModel(IAppCoreContext context, List<PinModel> items) : base(context, items)
		{
			Title = Catalog.GetValue("Venues");
		}

		public override void SetMapPins(List<PinModel> items)
		{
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
			base.UpdatePinDetail(correlationId);
			var detail = items.FirstOrDefault(i => i.CorrelationId == correlationId);
			DetailImage = "[[fas-info]]";
		}

		public override async Task OpenDetail()
		{
			// The route is "ven," followed by the selected pin id, so id 42 gives "ven,42".
			await Pages.NavigatePage("ven," + _idSelectedPin, Navigator);
		}

		public override async Task OpenExternalMap()
		{

			// The selected item is cast to VenueModel to reach Address, and the IUserCommand
			// resolved from the default container opens that address in a map.
			var ven = items.FirstOrDefault(i => i.CorrelationId == _idSelectedPin) as VenueModel;
			Nostromo.Container.Default
		   .Resolve<IUserCommand>()
			.OpenMapAddress(ven.Address);
		}


	}
}
