/*
 * Multiple-choice step in which each FieldElement becomes a toggleable answer row. Each row's
 * initial state comes from the manager's stored answers. Save writes back every option's Guid with
 * its current boolean state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Acr.UserDialogs;
using AppCore.Interfaces;
using EventsWS;
using MvvmHelpers;
using Nostromo.Navigation;
using ReactiveUI;

namespace EventsApp.Core
{
	public class OpportunitiesCheckViewModel : OpportunitiesBasePageViewModel
	{
		ExtraObservableCollection<OpportunityCheckAnswerViewModel> _answers;

		public ICommand AnswerSelectedCommand { get; set; }

		public ExtraObservableCollection<OpportunityCheckAnswerViewModel> CheckAnswers
		{
			get
			{
				return _answers;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _answers, value);
			}
		}

		public OpportunitiesCheckViewModel(IAppCoreContext context, bool isFirst, bool isLast, string title, IEnumerable<FieldElement> answers, OpportunitiesManager opManager) : base(context, isFirst, isLast, title, answers, opManager)
		{
			CheckAnswers = new ExtraObservableCollection<OpportunityCheckAnswerViewModel>();
			// Select is lazy, so the rows and their commands are created when ReplaceRange
			// enumerates it. Each command captures its own item, so a tap toggles only that
			// option.
			var options = answers.Select(x =>
			{
				var item = new OpportunityCheckAnswerViewModel
				{
					Id = x.Guid,
					Title = x.Name,
					IsSelected = ConvertAnswer(opManager.Answers[x.Guid])
				};
				item.AnswerSelected = ReactiveCommand.CreateFromTask(() => AnswerSelected(item));

				return item;
			});

			CheckAnswers.ReplaceRange(options);


		}

		/// <summary>
		/// A null stored answer counts as unselected; any other value is unboxed as bool.
		/// </summary>
		private bool ConvertAnswer(object val)
		{
			if (val == null)
			{
				return false;
			}
			return (bool)val;
		}

		private async Task AnswerSelected(OpportunityCheckAnswerViewModel item)
		{
			item.IsSelected = !item.IsSelected;
		}

		protected override void Save()
		{
			// Every option is saved, ticked or not. For example, three options with only the
			// second ticked give a false, true, false mapping. Ids must be unique or ToDictionary
			// throws.
			var dic = CheckAnswers.ToDictionary(k => k.Id, v => (object)v.IsSelected);

			OpManager.Save(dic);
		}

	}
}
