/*
 * Base for search pages: it holds the search text and placeholder and forwards text changes to the
 * abstract TextChanged. Changes only start reaching TextChanged after Load has set up the
 * subscription.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Concurrency;
using Xam.Reactive.Concurrency;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using AppCore.Interfaces;
using System.Windows.Input;

namespace EventsApp.Core
{
	public abstract class BaseSearchViewModel : BaseViewModel
	{
		string _searchText = "";
		public ICommand ClearSearchCommand { get; set; }

		public BaseSearchViewModel(IAppCoreContext context) : base(context)
		{
		}

		public override void Load()
		{
			base.Load();

			// Clearing sets the text to empty, which goes through the same sampled pipeline, so
			// subclasses receive an empty string.
			ClearSearchCommand = ReactiveCommand.Create<string>(() => SearchText = string.Empty);

			SearchPlaceholder = Catalog.GetValue("Search");
			this.WhenAnyValue(s => s.SearchText)
				.Sample(TimeSpan.FromMilliseconds(500))
				.ObserveOn(XamarinDispatcherScheduler.Current)
				.Subscribe(t =>
				{
					TextChanged(t);
				});
		}

		public string SearchText
		{
			get => _searchText;
			set => this.RaiseAndSetIfChanged(ref _searchText, value);
		}

		private string _searchPlaceholder;
		public string SearchPlaceholder
		{
			get => _searchPlaceholder;
			set => this.RaiseAndSetIfChanged(ref _searchPlaceholder, value);
		}

		public override Task Appearing()
		{
			return base.Appearing();
		}

		public abstract void TextChanged(string t);
	}
}
