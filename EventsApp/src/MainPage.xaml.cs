/*
 * Hosts a tabbed page whose tabs are rebuilt from the view model's footer buttons. Each button's
 * view model gets the main navigator, and its built view gets a glyph icon. The view's title is
 * moved into a dictionary so that the host page's own title changes with the selected tab. Tab and
 * host view models are attached or detached as this page gains or loses a parent. Loader activity
 * is mirrored to the app's busy flag until the parent is cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using ReactiveUI;
using Xamarin.Forms;
using Rg.Plugins.Popup.Extensions;
using EventsApp.Core;
using Nostromo;
using PeldeTia;
using EventsApp.Core.Interfaces;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
	[ViewFor(typeof(MainPageViewModel))]
	public partial class MainPage : MainTabbedPage
	{
		/// <summary>
		/// Kept so that OnParentSet can end the IsLoading subscription once the page has no parent.
		/// </summary>
		IDisposable isBusyDisposable;
		MainPageViewModel MainPageVM => BindingContext as MainPageViewModel;

		/// <summary>
		/// Keyed by each tab page's hash code, because the page's own Title is nulled when it
		/// becomes a tab; refilled on every rebuild.
		/// </summary>
		Dictionary<int, string> ViewModelTitles = new Dictionary<int, string>();

		/// <summary>
		/// Lets only the first current-page change raise appearing on the selected page.
		/// </summary>
		bool first = true;
		public MainPage()
		{
			InitializeComponent();

			NavigationPage.SetBackButtonTitle(this, "");

			var Colors = App.MainContext.ResolveModule(typeof(IColorModule)) as IColorModule;
			BarBackgroundColor = Colors.GetColor(ColorTheme.BackgroundColor);
			BackgroundColor = Colors.GetColor(ColorTheme.AlternativeBackgroundColor);

			UnselectedTabColor = BarItemColor;
			BarSelectedItemColor = BarSelectedItemColor;

			On<Xamarin.Forms.PlatformConfiguration.Android>().SetToolbarPlacement(ToolbarPlacement.Bottom);
			On<Xamarin.Forms.PlatformConfiguration.Android>().SetElevation(0F);

			// Tabs are rebuilt on the UI dispatcher, since Children is modified.
			this.WhenAnyValue(view => view.MainPageVM.FooterButtons)
			.ObserveOn(Xam.Reactive.Concurrency.XamarinDispatcherScheduler.Current)
			.Subscribe(SetTabChildren);

			isBusyDisposable = this.WhenAnyValue(view => view.MainPageVM.Loader.IsLoading)
			.Subscribe(x =>
			{
				Xamarin.Forms.Application.Current.MainPage.IsBusy = x;
			});
		}

		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();
			OnPropertyChanged(nameof(MainPageVM));

			// Removing before adding keeps a single handler even when the binding context changes
			// several times.
			CurrentPageChanged -= CurrentPageHasChanged;
			CurrentPageChanged += CurrentPageHasChanged;
		}

		void CurrentPageHasChanged(object sender, EventArgs e)
		{
			if(CurrentPage != null)
			{
				if(first)
				{
					first = false;
					(CurrentPage as ViewPage)?.RaiseAppearing();
				}
				// A page with no stored entry gets an empty title.
				Title = ViewModelTitles.GetValueOrDefault(CurrentPage.GetHashCode(), string.Empty);
			}
		}

		void SetTabChildren(IEnumerable<FooterButtonModel> buttons)
		{
			ViewModelTitles.Clear();
			Children.Clear();
			foreach (var button in buttons)
			{
				button.PageViewModel.Navigator = MainPageVM.Navigator;
				var page = Build.View<Page>(button.PageViewModel);
				page.BindingContext = button.PageViewModel;
				page.IconImageSource = Utils.GetImageSource("{{" + button.Title + "}}", 25, Color.Black, "", FontAttributes.None);
				ViewModelTitles.Add(page.GetHashCode(), page.Title);
				// Clearing the title leaves the tab with only its icon; the stored title appears
				// as the host title.
				page.Title = null;

				Children.Add(page);
				// Tabs that come after this page got its parent are attached now, as OnParentSet
				// attaches those already there.
				if (Parent != null)
				{
					(button.PageViewModel as BaseViewModel)?.Attached();
				}
			}

			if (buttons.Any())
			{
				// Raised only when at least one tab was added.
				RaiseChildrenAddedEvent();
			}
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();

			Device.BeginInvokeOnMainThread(async () => await MainPageVM.Appearing());
		}

		protected override void OnDisappearing()
		{
			Device.BeginInvokeOnMainThread(async () => await MainPageVM.Disappearing());
			base.OnDisappearing();
		}

		protected override bool OnBackButtonPressed()
		{
			// Returning true consumes the back press, so this page is not popped.
			return true;
		}

        protected override void OnParentSet()
        {
	        base.OnParentSet();
	        
	        var parent = Parent;
	        
	        if (BindingContext is BaseViewModel vm)
	        {
		        // Distinct makes a view model shared by several tabs get one Attached or Detached
		        // call.
		        var viewModels =
			        Children
				        .Select(x => x?.BindingContext)
				        .Distinct()
				        .OfType<BaseViewModel>()
				        .ToList();
		        
		        viewModels.ForEach(x =>
		        {
			        if (parent != null)
			        {
				        x.Attached();
			        }
			        else
			        {
				        x.Detached();
			        }
		        });
		        
		        // The host view model follows its tab view models.
		        if(parent != null)
		        {
			        vm.Attached();
		        }
		        else
		        {
			        vm.Detached();
		        }
	        }

	        if (parent == null)
	        {
		        isBusyDisposable?.Dispose();
		        isBusyDisposable = null;
	        }
        }
	}
}
