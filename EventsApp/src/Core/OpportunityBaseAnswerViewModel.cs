/*
 * Bindable answer row with a plain Id and a Title that raises change notifications for the view.
 */
using ReactiveUI;

namespace EventsApp.Core
{
	public class OpportunityBaseAnswerViewModel : ReactiveObject
	{
		public string Id { get; set; }

		string _title;
		public string Title {
			get {
				return _title;
			}
			set {
				this.RaiseAndSetIfChanged(ref _title, value);
			}
		}

		public OpportunityBaseAnswerViewModel()
		{
		}
	}
}
