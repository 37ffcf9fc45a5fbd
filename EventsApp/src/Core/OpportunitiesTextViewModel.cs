/*
 * Free-text step. Appearing loads the stored answer for the step's first FieldElement, and Save
 * writes AnswerText back under that same Guid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using AppCore.Interfaces;
using EventsWS;
using Newtonsoft.Json.Linq;
using ReactiveUI;

namespace EventsApp.Core
{
	public class OpportunitiesTextViewModel : OpportunitiesBasePageViewModel
	{
		string _answerText;
		public string AnswerText {
			get {
				return _answerText;
			}
			set {
				this.RaiseAndSetIfChanged(ref _answerText, value);
			}
		}

		public OpportunitiesTextViewModel(IAppCoreContext context, bool isFirst, bool isLast, string title, IEnumerable<FieldElement> answers, OpportunitiesManager opManager) : base(context, isFirst, isLast, title, answers, opManager)
		{
		}

		public override async Task Appearing()
		{
			await base.Appearing();
			// Cleared first, so a missing Guid or a non-string stored value shows an empty box
			// instead of text left from an earlier appearance.
			AnswerText = "";
			var guid = Answers.FirstOrDefault()?.Guid;
			if (!string.IsNullOrEmpty(guid))
			{
				AnswerText = OpManager.Answers[guid] as string ?? "";
			}
		}

		protected override void Save()
		{
			var dic = new Dictionary<string, object>()
			{
				{ Answers.FirstOrDefault().Guid, AnswerText }
			};
			OpManager.Save(dic);
		}
	}
}
