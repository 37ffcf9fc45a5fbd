/*
 * Shows a chat message list and keeps it scrolled to the newest item. The view model arrives
 * through the binding context and is stored in both ViewModel and ChatViewModel. A WhenAnyValue
 * subscription, list size changes and collection changes each lead to ScrollToBottom. Taps clear
 * the selection and pass the tapped message to the view model.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Collections.Specialized;

using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;

using MvvmHelpers;
using Nostromo;
using EventsApp.Core;
using ReactiveUI;

namespace EventsApp
{
	[ViewFor(typeof(ChatMessagesPageViewModel))]
	public partial class ChatMessagesPage : ChatPageRenderer
	{
		private ChatMessagesPageViewModel chatViewModel;
		public ChatMessagesPageViewModel ChatViewModel
		{
			get
			{
				return chatViewModel;
			}
			set
			{
				if (chatViewModel != value)
				{
					chatViewModel = value;
					// Raising the notification lets the constructor's WhenAnyValue subscription
					// react when a new view model replaces Items.
					OnPropertyChanged(nameof(ChatViewModel));
				}
			}
		}

		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();
			// A context of any other type sets both properties to null.
			ViewModel = ChatViewModel = BindingContext as ChatMessagesPageViewModel;
		}
		public ChatMessagesPage()
		{
			InitializeComponent();

			On<Xamarin.Forms.PlatformConfiguration.iOS>().SetUseSafeArea(true);

			this.list.ItemTemplate = new ChatDataTemplate();
			this.list.ItemSelected += this.OnSelection;
			this.list.ItemTapped += this.OnItemTapped;

			this.WhenAnyValue(p => p.ChatViewModel.Items).Subscribe(p =>
			{
				ScrollToBottom();
			});
		}

		private void OnSelection(object sender, SelectedItemChangedEventArgs e)
		{
			// Clearing the selection at once keeps rows from staying highlighted.
			this.list.SelectedItem = null;
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
			this.list.SizeChanged += List_SizeChanged;
			// Handlers are attached on each appearance and removed in OnDisappearing so they never
			// stack; ChatViewModel must be set before the page appears.
			ChatViewModel.Items.CollectionChanged += Items_CollectionChanged;
		}

		protected override void OnDisappearing()
		{
			ChatViewModel.Items.CollectionChanged -= Items_CollectionChanged;
			this.list.SizeChanged -= List_SizeChanged;
			base.OnDisappearing();
		}

		private void List_SizeChanged(object sender, EventArgs e)
		{
			ScrollToBottom();
		}

		private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			ScrollToBottom();
		}

		void ScrollToBottom()
		{
			if (ChatViewModel.Items != null)
			{
				Device.BeginInvokeOnMainThread(() =>
				{
					// The null check runs before dispatch, while Any and Last run later on the
					// main thread.
					if (ChatViewModel.Items.Any())
					{
						var last = ChatViewModel.Items.Last();
						this.list.ScrollTo(last, ScrollToPosition.End, false);
					}
				});
			}
		}

		private void OnItemTapped(object sender, ItemTappedEventArgs e)
		{
			this.list.SelectedItem = null;
			if (e.Item != null)
			{
				var chatItem = e.Item as ChatMessageModel;
				(this.ViewModel as ChatMessagesPageViewModel).OnItemTap(chatItem.SignlRMessage);
			}
		}
	}
}
