/*
 * Shows a cell's answers as one AnswerView per answer in the stack layout. The views are rebuilt
 * when the binding context changes and whenever the view model's Answers collection raises
 * CollectionChanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using EventsApp.Core;
using System.Collections.Specialized;
using MvvmHelpers;
using ReactiveUI;
using System.Reactive.Concurrency;

namespace EventsApp
{
    public partial class QuestionMultipleCellView : BaseViewCell
    {
        #region Constructors

        public QuestionMultipleCellView()
        {
            InitializeComponent();

            this.WhenAnyValue(x => x.TypedViewModel.Answers)
                .Subscribe(x =>
                {
                    if (x != null)
                    {
                        // Detaching before attaching keeps a collection that is reported again
                        // from getting the handler twice.
                        x.CollectionChanged -= X_CollectionChanged;
                        x.CollectionChanged += X_CollectionChanged;
                    }
                });
        }

        #endregion

        #region Exposed methods

        public QuestionMultipleCellViewModel TypedViewModel => (ViewModel as QuestionMultipleCellViewModel);
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // TypedViewModel is computed, so raising its change is what lets WhenAnyValue pick up
            // the new Answers.
            OnPropertyChanged(nameof(TypedViewModel));

            var obs = (ViewModel as QuestionMultipleCellViewModel)?.Answers;
            this.SetViews(obs);
        }

        private void X_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // The sender is the changed collection itself, and a sender of another type becomes
            // null, which empties the stack.
            this.SetViews(sender as IEnumerable<SurveyAnswerViewModel>);
        }

        public void SetViews(IEnumerable<SurveyAnswerViewModel> items)
        {
            // Every call rebuilds from scratch.
            stack.Children.Clear();

            var grid = new List<View>();

            // Null items give an empty stack.
            foreach (SurveyAnswerViewModel model in items ?? new List<SurveyAnswerViewModel>())
            {
                var view = new AnswerView { MinimumHeightRequest = 30, Title = model.Title, IsSelected = model.IsSelected };
                view.BindingContext = model;
                // The binding makes later IsSelected changes on the model reach the view.
                view.SetBinding(AnswerView.IsSelectedProperty, new Binding("IsSelected", converter: null));
                grid.Add(view);
            }

            var idx = 0;
            foreach (var v in grid)
            {
                stack.Children.Add(v);
                idx++;
            }
        }

        #endregion
    }
}
