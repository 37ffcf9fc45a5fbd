/*
 * Page registered as the view for WorkLogItemViewModel, passing its button click to that view
 * model's edit command.
 */
using EventsApp.Core;
using Nostromo;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace EventsApp.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    [ViewFor(typeof(WorkLogItemViewModel))]
    public partial class WorkLogItemPage : ViewPage
    {
        public WorkLogItemPage()
        {
            InitializeComponent();
        }

        void Button_Clicked(object sender, System.EventArgs e)
        {
            // The type pattern skips the click when no view model is bound or it is another type,
            // and the null-conditional call does nothing while EditItemCommand is unset.
            if (ViewModel is WorkLogItemViewModel vm)
            {
                vm.EditItemCommand?.Execute();
            }
        }
    }
}
