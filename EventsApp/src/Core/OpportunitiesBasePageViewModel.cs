/*
 * Base for one step of an opportunity questionnaire. Each page holds its question title, its
 * FieldElement answers and a shared OpportunitiesManager that stores answers and moves between
 * steps. Next calls the subclass's Save, then either navigates forward or, on the last step, saves
 * all data and exits. Prev moves back without saving. Subclasses implement Save by turning their
 * UI state into a dictionary keyed by answer Guid for OpManager.Save.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Acr.UserDialogs;
using AppCore.Interfaces;
using EventsWS;
using MvvmHelpers;
using Nostromo;
using Nostromo.Interfaces;
using Nostromo.Navigation;
using ReactiveUI;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Newtonsoft.Json.Linq;

namespace EventsApp.Core
{
	public abstract class OpportunitiesBasePageViewModel : BaseViewModel
	{
		string _exitButton;
		string _nextButton;
		string _prevButton;
		string _titleQuestion;
		bool _isPrevVisible;
		/// <summary>
		/// Set once in the constructor; it decides both the next-button label and whether
		/// NextQuestion navigates or saves and exits.
		/// </summary>
		bool IsLast;
		/// <summary>
		/// The FieldElements of this step; subclasses use their Guids as keys into
		/// OpManager.Answers.
		/// </summary>
		protected IEnumerable<FieldElement> Answers;
		protected OpportunitiesManager OpManager;

		public string GuidQuestion { get; set; }
		public ICommand NextQuestionCommand { get; set; }
		public ICommand PrevQuestionCommand { get; set; }
		public ICommand ExitCommand { get; set; }


		public string ExitButton {
			get {
				return _exitButton;
			}
			set {
				this.RaiseAndSetIfChanged(ref _exitButton, value);
			}
		}

		public string NextButton {
			get {
				return _nextButton;
			}
			set {
				this.RaiseAndSetIfChanged(ref _nextButton, value);
			}
		}

		public string PrevButton {
			get {
				return _prevButton;
			}
			set {
				this.RaiseAndSetIfChanged(ref _prevButton, value);
			}
		}

		public string TitleQuestion {
			get {
				return _titleQuestion;
			}
			set {
				this.RaiseAndSetIfChanged(ref _titleQuestion, value);
			}
		}

		public bool IsPrevVisible {
			get {
				return _isPrevVisible;
			}
			set {
				this.RaiseAndSetIfChanged(ref _isPrevVisible, value);
			}
		}

		/// <summary>
		/// Read live from the manager rather than cached, so it follows the manager's current mode.
		/// </summary>
		public bool IsEditing {
			get {
				return OpManager.EditOpportunity;
			}
		}


		public OpportunitiesBasePageViewModel(IAppCoreContext context, bool isFirst, bool isLast, string title, IEnumerable<FieldElement> answers, OpportunitiesManager opManager) : base(context)
		{
			this.Answers = answers;

			TitleQuestion = title;
			IsLast = isLast;
			// The first step hides the previous button.
			IsPrevVisible = !isFirst;
			OpManager = opManager;
			NextButton = IsLast ? Catalog.GetValue("SaveAndExit") : Catalog.GetValue("NextOpportunity");
			PrevButton = Catalog.GetValue("PrevOpportunity");
			ExitButton = Catalog.GetValue("ExitOpportunity");
			Title = OpManager.EditOpportunity ? Catalog.GetValue("EditOpportunity") : Catalog.GetValue("Opportunity");

			// ReactiveCommand.CreateFromTask keeps each command non-executable while its task
			// runs, which blocks double taps.
			NextQuestionCommand = ReactiveCommand.CreateFromTask(NextQuestion);
			ExitCommand = ReactiveCommand.CreateFromTask(ExitQuestion);
			PrevQuestionCommand = ReactiveCommand.CreateFromTask(PrevQuestion);

		}

		private async Task PrevQuestion()
		{
			await OpManager.NavigateToPrevQuestion(Navigator);
		}

		private async Task ExitQuestion()
		{
		}

		private async Task NextQuestion()
		{
				// Save runs before navigation, so the manager holds this step's answers both when
				// moving on and when the last step saves and exits. For example, a step built with
				// isLast true shows SaveAndExit and ends in SaveDataAndExit.
				Save();
				if (!IsLast)
				{
					await OpManager.NavigateToNextQuestion(Navigator, false);
				}
				else
				{
					await OpManager.SaveDataAndExit();
				}
		}

		protected abstract void Save();

		public async Task CloseOpportunity()
		{
			await OpManager.CloseOpportunity();
		}

		public async Task DeleteOpportunity()
		{
			// Deletion happens only if the user confirms the dialog.
			var res = await UserDialogs.Instance.ConfirmAsync(Catalog.GetValue("DeleteOpportunityConfirm"));
			if (res)
			{
				await OpManager.DeleteAndExit();
			}
		}
	}
}
