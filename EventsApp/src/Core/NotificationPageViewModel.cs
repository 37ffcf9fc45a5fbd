/*
 * Shows in-app notifications, newest first, while the page is visible. Appearing subscribes to the
 * notification module's stream, buffered in 100 ms windows and moved to the UI dispatcher. Each
 * batch goes through HandleNotification, which adds only notifications with a new id, then
 * re-sorts and replaces the bound collection. Disappearing marks everything read, both in the
 * module and on the shown items, and disposes the subscription, so Appearing and Disappearing are
 * meant to pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using MvvmHelpers;
using ReactiveUI;
using Xam.Reactive.Concurrency;

namespace EventsApp.Core
{
	public class NotificationPageViewModel : BaseViewModel
	{

		/// <summary>
		/// Subscription created in Appearing and cleared in Disappearing, so the next Appearing
		/// starts a fresh one.
		/// </summary>
		IDisposable token;

		public AppNotificationModule NotM { get; set; }


		private ExtraObservableCollection<AppNotification> items;
		public ExtraObservableCollection<AppNotification> Items
		{
			get
			{
				return items;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref items, value);
			}
		}

		string _notificheTitoloText;
		public string NotificheTitoloText
		{
			get
			{
				return _notificheTitoloText;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _notificheTitoloText, value);
			}

		}

		/// <summary>
		/// Ordered copy that backs Items; incoming notifications are checked against it for
		/// duplicate ids before being added.
		/// </summary>
		List<AppNotification> _localList = new List<AppNotification>();

		List<AppPagesModule.Notification> notList = new List<AppPagesModule.Notification>();

		/// <summary>
		/// Allows one HandleNotification at a time, because the async subscriber callbacks can
		/// overlap and each one reads and rewrites _localList.
		/// </summary>
		private SemaphoreSlim _handleNotificationSignal = new SemaphoreSlim(1, 1);

		public NotificationPageViewModel(AppCore.Interfaces.IAppCoreContext context) : base(context)
		{
			Items = new ExtraObservableCollection<AppNotification>();
			NotificheTitoloText = Catalog.GetValue("NotificheTitolo");

		}

		/// <summary>
		/// Tapping navigates only when the notification carries a route; otherwise nothing happens.
		/// </summary>
		public async void OnItemTap(AppNotification not)
		{
			if (!string.IsNullOrEmpty(not.RouteTo))
			{
				await Pages.NavigatePage(not.RouteTo, Navigator);
			}
		}

		public override async Task Appearing()
		{

			await base.Appearing();


			// Buffer collects what arrives in each 100 ms window. The dispatcher scheduler keeps
			// HandleNotification, which updates the bound Items, on the UI thread.
			token = NotM.GetNotifications()
				.Buffer(TimeSpan.FromMilliseconds(100))
			 .SelectMany((items) => items) // `items` is `IList<IEnumerable<Notification>>`, this gets all the batches
		.ObserveOn(XamarinDispatcherScheduler.Current)
			 .Subscribe(async not =>
			 {
				 await HandleNotification(not);
			 });
		}

		public override async Task Disappearing()
		{
			SetReadAllNotification();

			if (token != null)
			{
				token.Dispose();
				token = null;
			}
			await base.Disappearing();
		}

		private async Task HandleNotification(IEnumerable<AppPagesModule.Notification> nots)
		{
			await _handleNotificationSignal.WaitAsync();
			try
			{
				if (nots != null && nots.Any())
				{

					var changes = false;
					foreach (var n in nots)
					{
						// Matching is by NotificationId: a notification already in _localList is
						// skipped, even if its read state has changed since.
						var l = _localList.FirstOrDefault(not => not.NotificationId == n.NotificationId);


						var il = formatNotification(n);


						if (l == null)
						{
							changes = true;
							_localList.Add(il);
							notList.Add(n);
						}



					}

					if (changes)
					{
						// Sorting by received date descending and then calling ReplaceRange swaps
						// the whole collection in one step rather than inserting items one by one.
						_localList = _localList.OrderByDescending(ms => ms.ReceivedDate).ToList();
						Items.ReplaceRange(_localList);
					}
				}
			}
			finally
			{
				// Releasing in finally means an exception cannot leave the semaphore held and
				// block every later batch.
				_handleNotificationSignal.Release();
			}
		}


		AppNotification formatNotification(AppPagesModule.Notification n)
		{
			AppNotification newObj = new AppNotification();
			var fiscalCode = Context.UserIdentity.UserIdentifier;
			newObj.NotificationId = n.NotificationId;
			// ShortTitle becomes the displayed Title, and the full Title becomes Message.
			newObj.Title = n.ShortTitle;
			newObj.Message = n.Title;
			newObj.HourInfo = Catalog.GetValue("HourInfo");
			newObj.CultureString = Catalog.GetLanguage();
			newObj.Section = n.Section;
			newObj.RouteTo = n.RouteTo;
			// SentDate is converted to local time, and that value drives both display and the
			// newest-first ordering.
			newObj.ReceivedDate = n.SentDate.ToLocalTime();
			newObj.IsRead = n.IsRead;

			return newObj;
		}

		public void SetReadAllNotification()
		{

			// Marks notifications read in the module and on each shown item, so the list reflects
			// it without reloading.
			NotM.SetAllNotificationsRead();
			foreach (var item in Items)
			{
				item.IsRead = true;
			}
		}



	}
}
