/*
 * Bridges the survey list page's UI events to its view model's commands: pull-to-refresh, item
 * taps and a button click.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using EventsApp.Constants;

using PeldeTia;
using Nostromo;
using EventsApp.Core.ViewModels.Survey;
using System.Reactive;

namespace EventsApp.Views
{
	[XamlCompilation (XamlCompilationOptions.Compile)]
	[ViewFor (typeof (SurveyHeadListViewModel))]
	public partial class SurveyHeadListPage : ViewPage
	{
		public SurveyHeadListPage ()
		{
			InitializeComponent ();
		}

		void Handle_Refreshing (object sender, System.EventArgs e)
		{
			// Queues the refresh onto the main thread instead of running it inside the event
			// handler.
			Device.BeginInvokeOnMainThread (() =>
			{
				(ViewModel as SurveyHeadListViewModel).RefreshCommand.Execute (null);
			});
		}

		async void Handle_ItemTapped (object sender, Xamarin.Forms.ItemTappedEventArgs e)
		{
			if (e.Item == null) {
				return;
			}
			var vm = ViewModel as SurveyHeadListViewModel;
			if ( vm == null ) return;			
			// A tapped item that is not a Cell is passed as null.
			vm.ShowItemCommand?.Execute (e.Item as SurveyHeadListViewModel.Cell);
		}

		/// <summary>
		/// The new-item command is given a fresh Unit as a placeholder argument.
		/// </summary>
		void SfButton_Clicked (object sender, System.EventArgs e)
		{
			(ViewModel as SurveyHeadListViewModel)?.NewItemCommand?.Execute (new Unit ());
		}
	}
}
