/*
 * A Xamarin.Forms list cell whose layout is declared in its paired XAML file and built when the
 * constructor runs.
 */
using System.Reactive.Subjects;
using EventsApp.ViewModels;
using EventsApp.Localization;
using EventsApp.Validations;
using AppCore;
using PeldeTia;
using Syncfusion.SfSchedule.XForms;
using Xamarin.Forms;
using Syncfusion.SfListView.XForms;
using Syncfusion.SfRadialMenu.XForms;
using AppCore.Helpers;
using AppCore.UserInterface;
using AppCommon.MobileModels;

namespace EventsApp {
	public partial class LeadContactEventCellView : ViewCell {
		public LeadContactEventCellView() {
			// Builds the XAML-declared children, so fields named in the XAML stay null until this
			// call returns.
			InitializeComponent();
		}
	}
}
