/*
 * Each time the page appears, it rebuilds its stack with one AnswerView per answer in the check
 * view model, and binds each view's selection state to that answer's IsSelected.
 */
using System.Collections.Generic;
using Xamarin.Forms;
using EventsApp.Core;
using Nostromo;

namespace EventsApp {
    [ViewFor(typeof(OpportunitiesCheckViewModel))]
    public partial class OpportunitiesCheckPageView : OpportunitiesBasePageView {
        public OpportunitiesCheckPageView() {
            InitializeComponent();
        }

        protected override void OnAppearing() {
            base.OnAppearing();
            var answers = (ViewModel as OpportunitiesCheckViewModel).CheckAnswers;
            SetItems(answers);
        }

        public void SetItems(IEnumerable<OpportunityCheckAnswerViewModel> items) {
            // Clearing first keeps repeated appearances from stacking duplicate answer views.
            stack.Children.Clear();
            foreach (var item in items) {
                var answerView = new AnswerView { Title = item.Title, IsSelected = item.IsSelected };
                // The item becomes the binding context so the "IsSelected" path below resolves
                // against that answer.
                answerView.BindingContext = item;
                answerView.SetBinding(AnswerView.IsSelectedProperty, new Binding("IsSelected"));
                stack.Children.Add(answerView);
            }
        }
    }
}
