/*
 * Answer row that adds a selection state, which raises change notifications, and a per-row command
 * the owning page assigns to toggle it.
 */
using System.Windows.Input;
using ReactiveUI;

namespace EventsApp.Core
{
	public class OpportunityCheckAnswerViewModel : OpportunityBaseAnswerViewModel
	{

		bool _isSelected;
		public bool IsSelected {
			get {
				return _isSelected;
			}
			set {
				this.RaiseAndSetIfChanged(ref _isSelected, value);
			}
		}

		public ICommand AnswerSelected { get; set; }

		public OpportunityCheckAnswerViewModel()
		{
		}
	}
}
