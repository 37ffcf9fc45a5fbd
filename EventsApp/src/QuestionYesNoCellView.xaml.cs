/*
 * Lays out one AnswerView per answer of a yes/no question view model across a single grid row, and
 * rebuilds that row when the cell appears or the answers collection changes. Raising a change for
 * TypedViewModel on each binding-context change lets the WhenAnyValue subscription see the new
 * answers collection and attach the rebuild handler to it.
 */
using System;
using System.Collections.Generic;
using MvvmHelpers;
using System.Collections.Specialized;
using ReactiveUI;
using Xamarin.Forms;

namespace EventsApp
{
	public partial class QuestionYesNoCellView : BaseViewCell
	{
        public Core.QuestionYesNoCellViewModel TypedViewModel => ViewModel as Core.QuestionYesNoCellViewModel;

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            OnPropertyChanged(nameof(TypedViewModel));
        }

        public QuestionYesNoCellView()
		{
			InitializeComponent();

			this.WhenAnyValue(x => x.TypedViewModel.Answers)
			    .Subscribe(x =>
			    {
				    if (x != null)
				    {
					    // Removing before adding keeps a single handler if the same collection is
					    // reported again.
					    x.CollectionChanged -= X_CollectionChanged;
					    x.CollectionChanged += X_CollectionChanged;
				    }
			    });
		}

		void X_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			SetViews(sender as IEnumerable<Core.SurveyAnswerViewModel>);
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();

			var answers = this.ViewModel as Core.QuestionYesNoCellViewModel;
			var items = answers.Answers;

			SetViews(items);
		}

		public void SetViews(IEnumerable<Core.SurveyAnswerViewModel> items)
		{
            // Clearing first makes each call a full rebuild rather than an append.
            grid.Children.Clear();

			var column = 0;

			foreach (var item in items)
			{
				var view = new AnswerView
				{
					Title = item.Title,
					IsSelected = item.IsSelected,
                    VerticalOptions = LayoutOptions.Center,
                    BindingContext = item
				};

                // The binding keeps selection in step with the answer after the initial copy.
                view.SetBinding(AnswerView.IsSelectedProperty, "IsSelected");

				// Answers fill row 0 left to right, the first in column 0.
				grid.Children.Add(view, column, 0);

				column++;
			}
		}
	}
}
