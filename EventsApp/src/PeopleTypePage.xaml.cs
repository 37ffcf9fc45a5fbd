/*
 * Code-behind for a page bound to PeoplePageViewModel. It wires list events, gesture taps, a
 * picker and a search button to commands and methods on that view model. Selections are cleared so
 * rows act as tap targets rather than staying highlighted. An answers overlay is shown or hidden
 * only when the view model has current answers.
 */
using AppCore.ObjectModels;
using Plugin.Media;
using Plugin.Media.Abstractions;

namespace EventsApp
{
    using System;
    using System.Linq;
    using Nostromo;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;
    using EventsApp.Core;
    using AppCore.Customs_Controls;
    using AppCore.Presentation;
    using Acr.UserDialogs;
    using Rg.Plugins.Popup.Extensions;
    using System.Net.Http.Headers;
    using System.Net.Http;

    [ViewFor(typeof(PeoplePageViewModel))]
    public partial class PeopleTypePage : ViewPage
    {
        public PeopleTypePage()
        {
            InitializeComponent();

            // Both events are hooked: the selection handler only clears the highlight, and the tap
            // handler carries out the action.
            list.ItemSelected += this.OnSelection;

            this.list.ItemTapped += this.OnItemTapped;
        }



        private void OnSelection(
          object sender,
          SelectedItemChangedEventArgs e)
        {
            // Clearing the selection stops the row from staying highlighted, so the same row can
            // be tapped again.
            this.list.SelectedItem = null;
        }

        private void OnItemTapped(
          object sender,
          ItemTappedEventArgs e)
        {
            this.list.SelectedItem = null;

            if (e.Item != null)
            {
                var cell = e.Item as PersonCellModel;
                // The person's CorrelationId is passed as the command parameter, and a null
                // ItemCommand does nothing.
                cell.ItemCommand?.Execute(cell.Person.CorrelationId);
            }
        }

        private void answerslist_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            this.answerlist.SelectedItem = null;
        }

        private void answerslist_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            this.answerlist.SelectedItem = null;

            if (e.Item != null)
            {
                var vm = (this.ViewModel as PeoplePageViewModel);
                // The view model decides whether the tapped answer becomes selected or unselected.
                vm.SelectUnselectAnswers(e.Item as AnswerFilterModel);
            }
        }

       

        private void TapGestureRecognizer_Tapped(object sender, EventArgs args)
        {
            var vm = this.ViewModel as PeoplePageViewModel;
            // The overlay opens only if there is at least one current answer; a null view model or
            // null answer collection leaves it hidden.
            if (vm?.CurrentAnswers?.Any() ==true)
            {
                this.answerslist.IsVisible = true;
                this.anserwslayer.IsVisible = true;
            }
        }

        private void BoxViewTapGestureRecognizer_Tapped(object sender, EventArgs args)
        {
            var vm = this.ViewModel as PeoplePageViewModel;
            // Tapping the box view closes the overlay, under the same check on current answers.
            if (vm?.CurrentAnswers?.Any() == true)
            {
                this.answerslist.IsVisible = false;
                this.anserwslayer.IsVisible = false;
            }
        }


        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
        }

        private void Picker_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The picker's selected item, as text, becomes the new answer sent to the view model.
            string newAnswer = ((sender as Picker).SelectedItem).ToString();
            (ViewModel as PeoplePageViewModel).UpdateCurrentAnswers(newAnswer);
        }

        private async void SearchButton_Tapped(object sender, EventArgs e)
        {
            (ViewModel as PeoplePageViewModel).QuestionSearchCommand.Execute(null);
        }
    }
}
