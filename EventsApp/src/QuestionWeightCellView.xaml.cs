/*
 * Lays out one WeightAnswerView per answer of the cell's view model, side by side in a single grid
 * row. The constructor watches the Answers collection and rebuilds the row whenever its contents
 * change. OnAppearing also rebuilds the row from the current answers. Raising a change for
 * TypedViewModel when the binding context changes lets the watch pick up the new model's
 * collection.
 */
namespace EventsApp
{
	using System;
	using System.Collections.Generic;
	using EventsApp.Core;
	using ReactiveUI;
	using Xamarin.Forms;
	using Xamarin.Forms.Xaml;

    [XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class QuestionWeightCellView : BaseViewCell
	{
		public QuestionWeightCellView()
		{
			this.InitializeComponent();

			this.WhenAnyValue(x => x.TypedViewModel.Answers)
			    ?.Subscribe(x =>
				{
					if (x == null) return;
					// Detaching before attaching stops a collection that is emitted again from
					// getting a second handler, which would rebuild the grid twice per change.
					x.CollectionChanged -= X_CollectionChanged;
					x.CollectionChanged += X_CollectionChanged;
				});
		}

		public QuestionWeightCellViewModel TypedViewModel => ViewModel as QuestionWeightCellViewModel;

		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();
			this.OnPropertyChanged(nameof(this.TypedViewModel));
		}

		void X_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			this.SetViews(sender as IEnumerable<SurveyAnswerViewModel> );
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();

			var result = (ViewModel as QuestionWeightCellViewModel).Answers;

			this.SetViews(result);
		}

		public void SetViews(IEnumerable<SurveyAnswerViewModel> items)
		{
			// Clearing first makes each call replace the row instead of appending to it.
			this.grid.Children.Clear();

			var col = 0; 
			foreach (var row in items)
			{
				var view = new WeightAnswerView()
				{
					Title = row.Title,
					IsSelected = row.IsSelected
				};

				view.BindingContext = row;
				// The binding keeps the view tied to the answer's IsSelected after the one-time
				// copy in the initializer.
				view.SetBinding(AnswerView.IsSelectedProperty, new Binding(nameof(SurveyAnswerViewModel.IsSelected)));

				// Each answer takes the next column of row 0, so three answers fill columns 0, 1
				// and 2.
				this.grid.Children.Add(view, col, 0);
				col++; 

			}

		}

	}
}
