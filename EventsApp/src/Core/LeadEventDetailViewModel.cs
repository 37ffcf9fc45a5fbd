/*
 * Drives the page that creates or edits one lead contact event or visit for a business card. On
 * the first Appearing, a new event is prefilled from the contact when not in edit mode, and the
 * editable cell list is built. Every Appearing then snapshots the editable fields so that
 * CheckEventSaved can detect unsaved edits when the user goes back. SaveEvent copies the cells
 * back into the model, validates them, checks for overlaps, saves through LeadModule and then
 * replaces the device calendar entry. After the first successful save the page acts as in edit
 * mode, which opens gallery and survey navigation.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Threading.Tasks;
using Acr.UserDialogs;
using AppCore.Interfaces;
using AppPagesModule;
using MvvmHelpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nostromo;
using ReactiveUI;
using UIPagesModule;
using static EventsApp.Core.LeadGenerationModule;

namespace EventsApp.Core
{
	public class LeadEventDetailViewModel : BaseViewModel
	{
		public LeadGenerationModule LeadModule { get; set; }
		public ProfilesModule ProfileM { get; set; }
		public ICalendarService CalendarS { get; set; }

		public System.Windows.Input.ICommand SaveCommand { get; set; }
		public System.Windows.Input.ICommand DeleteCommand { get; set; }

		DynamicListSource _dynControls;
		public DynamicListSource DynControls
		{
			get => _dynControls;
			set => this.RaiseAndSetIfChanged(ref _dynControls, value);
		}

		/// <summary>
		/// These cells are kept as fields so that PopulateModelWithUserData can read the user's
		/// input back into eventContact.
		/// </summary>
		LeadEventTextBoxCellViewModel note;
		DateTimePickerCellViewModel startDateCombo;
		DateTimePickerCellViewModel endDateCombo;
		EntryWithTitleFieldCellViewModel address;


		/// <summary>
		/// This is the model being edited; on the first Appearing it is replaced by a fresh
		/// instance when a new event is being created.
		/// </summary>
		LeadContactEvent eventContact;

		public bool CanDelete { get; set; }

		bool isEditMode;
		bool isNewContactEvent;

		// Variabili di appoggio per gestire le modifiche
		LeadContactEvent saveControlEventContact;

		readonly EventsWS.BusinessCard _contact;
		readonly string _leadevent;
		readonly string _surveyPage;

		LeadContactEventType _eventType;

		/// <summary>
		/// eventcontact is dereferenced even when a new event is being created, so callers pass a
		/// non-null instance. In edit mode, its EventType overrides the eventType argument.
		/// </summary>
		public LeadEventDetailViewModel(IAppCoreContext context, EventsWS.BusinessCard contact, string leadevent, LeadContactEvent eventcontact, bool isEditMode = false, LeadContactEventType eventType = LeadContactEventType.Event, string surveyPage = null) : base(context)
		{
			eventContact = eventcontact;
			this.isEditMode = isEditMode;
			_eventType = eventType;
			_contact = contact;
			_leadevent = leadevent;
			_surveyPage = surveyPage;

			isNewContactEvent = !isEditMode;
			CanDelete = isEditMode;

			if (isEditMode)
			{
				_eventType = eventcontact.EventType;
			}
			// Normalising to empty strings here and on Appearing means the snapshot that
			// CheckEventSaved calls Equals on holds no null Address or Reporting.
			if (string.IsNullOrEmpty(eventContact.Address))
			{
				eventContact.Address = string.Empty;
			}
			if (string.IsNullOrEmpty(eventContact?.Reporting))
			{
				eventContact.Reporting = string.Empty;
			}

			saveControlEventContact = new LeadContactEvent();

			SaveCommand = ReactiveCommand.CreateFromTask(SaveEvent);
			DeleteCommand = ReactiveCommand.CreateFromTask(DeleteEvent);
		}

		/// <summary>
		/// Set by Load and cleared after the first Appearing, so the model and the controls are
		/// built only once per Load.
		/// </summary>
		bool first;

		public override void Load()
		{
			base.Load();


			first = true;
		}

		/// <summary>
		/// Pops without asking when nothing has changed; otherwise it asks for confirmation and
		/// pops only if the user accepts. Edits are never saved on this path.
		/// </summary>
		public async void BackButtonPressed()
		{
			bool shoudlpop = false;

			if (!CheckEventSaved())
			{
				var mustSave = await UserDialogs.Instance.ConfirmAsync(Catalog.GetValue("EventNotSavedConfirm"));

				if (mustSave)
				{
					shoudlpop = true;
				}
			}
			else
			{
				shoudlpop = true;
			}

			if (shoudlpop)
			{
				await Navigator.PopAsync();
			}
		}

		public override async Task Appearing()
		{

			using (UserDialogs.Instance.Loading(""))
			{
				string title = _eventType == LeadContactEventType.Event ? "ContactEvent" : "ContactVisit";
				title = isNewContactEvent ? ("New" + title) : ("Edit" + title);

				Title = Catalog.GetValue(title);

				await Task.Run(async () =>
				{
					await base.Appearing();

					if (first)
					{
						if (isNewContactEvent)
						{
							eventContact = new LeadContactEvent();
							// Subtracts the current minute count, e.g. 14:37 becomes 14:00
							// (seconds are kept); the end is one hour later.
							var start = DateTime.Now.AddMinutes(-DateTime.Now.Minute);

							eventContact.ContactName = _contact.Name;
							eventContact.ContactSurname = _contact.Surname;
							eventContact.PlaceName = _contact.Company;
							eventContact.BusinessCardId = _contact.CorrelationId;
							eventContact.StartDate = TimeToString.FromDateTime(start);
							eventContact.EndDate = TimeToString.FromDateTime(start.AddHours(1));
							eventContact.Address = _contact.Address ?? string.Empty;
							eventContact.Reporting = string.Empty;
							eventContact.EventType = _eventType;
						}

						DynControls = new DynamicListSource(FillControlsPage());
					}

					// Runs on every appearance, so returning to this page resets the
					// unsaved-change baseline to the model's current values.
					InitSaveControlModel();
				});
				first = false;
			}
		}

		/// <summary>
		/// Both pickers parse the model's date strings with the current language. Only the start,
		/// end, address and note cells are read back later; company, customer group and the
		/// Reporting label are display only.
		/// </summary>
		List<BaseCellViewModel> FillControlsPage()
		{
			var retval = new List<BaseCellViewModel>();

			startDateCombo = new DateTimePickerCellViewModel()
			{
				Title = Catalog.GetValue("StartDateTime") + ":",
				DateFormat = TimeToString.GetDateFormatFromLanguage(Catalog.GetLanguage()),
				TimeFormat = TimeToString.GetTimeFormatFromLanguage(Catalog.GetLanguage()),
				SelectedDate = TimeToString.ToDateTime(eventContact.StartDate, Catalog.GetLanguage()),
				SelectedTime = TimeToString.ToDateTime(eventContact.StartDate, Catalog.GetLanguage()).TimeOfDay
			};
			retval.Add(startDateCombo);

			endDateCombo = new DateTimePickerCellViewModel()
			{
				Title = Catalog.GetValue("EndDateTime") + ":",
				DateFormat = TimeToString.GetDateFormatFromLanguage(Catalog.GetLanguage()),
				TimeFormat = TimeToString.GetTimeFormatFromLanguage(Catalog.GetLanguage()),
				SelectedDate = TimeToString.ToDateTime(eventContact.EndDate, Catalog.GetLanguage()),
				SelectedTime = TimeToString.ToDateTime(eventContact.EndDate, Catalog.GetLanguage()).TimeOfDay
			};
			retval.Add(endDateCombo);
			var item4 = new TextValueCellViewModel()
			{
				Text = Catalog.GetValue("Company"),
				Value = eventContact.PlaceName
			};
			retval.Add(item4);

			var item = new TextValueCellViewModel()
			{
				Text = Catalog.GetValue("CustomerGroup") + ":",
				Value = _contact?.CustomerGroup
			};
			retval.Add(item);

			address = new EntryWithTitleFieldCellViewModel()
			{
				Title = Catalog.GetValue("Address") + ":",
				Text = eventContact.Address,
			};
			retval.Add(address);

			item = new TextValueCellViewModel()
			{
				Text = Catalog.GetValue("Reporting"),
			};
			retval.Add(item);


			note = new LeadEventTextBoxCellViewModel()
			{
				Text = eventContact.Reporting,
				IsEnabled = true
			};
			retval.Add(note);

			return retval;
		}

		public async Task SaveEvent()
		{
			using (var load = UserDialogs.Instance.Loading())
			{
				PopulateModelWithUserData();

				// The model has already been overwritten from the cells before these checks run,
				// even if validation then fails.
				DateTime start = startDateCombo.SelectedDate;
				DateTime end = endDateCombo.SelectedDate;

				// A start equal to the end is rejected as well.
				if (start >= end)
				{
					load?.Dispose();
					await UserDialogs.Instance.AlertAsync(Catalog.GetValue("CheckStartEndTime"));

				}
				else if (String.IsNullOrEmpty(eventContact.Address))
				{
					load?.Dispose();
					await UserDialogs.Instance.AlertAsync(Catalog.GetValue("CheckAddress"));
				}
				else
				{
					bool bProceed = true;


					// A false result from the overlap check still lets the user choose to save
					// anyway.
					var check = await LeadModule.CheckLeadContatcEvent(_leadevent, eventContact);
					if (!check)
					{
						load?.Dispose();

						bool mustproceed = await UserDialogs.Instance.ConfirmAsync(Catalog.GetValue("ErrorDateOverlap"));
						bProceed = mustproceed;
					}

					if (bProceed)
					{
						// The UTC copies use the invariant-culture "G" pattern, so their text does
						// not depend on the device language.
						eventContact.StartDateUTC = TimeToString.ToDateTime(eventContact.StartDate).ToUniversalTime().ToString("G", System.Globalization.CultureInfo.InvariantCulture);
						eventContact.EndDateUTC = TimeToString.ToDateTime(eventContact.EndDate).ToUniversalTime().ToString("G", System.Globalization.CultureInfo.InvariantCulture);


						// The last argument is true when an existing event is being updated.
						var resp = await LeadModule.SaveLeadContactEvent(_leadevent, eventContact, !isNewContactEvent);

						load?.Dispose();
						if (resp != null)
						{
							if (!isNewContactEvent)
							{
								// Removes the calendar entry stored under the old correlation id
								// before the server's id replaces it.
								await CalendarS.RemoveFromCalendar(eventContact.CorrelationId);
							}

							eventContact.CorrelationId = resp.CorrelationId;
							bool calendarsuccess = await SaveToLocalCalendar();

							if (!calendarsuccess)
							{
								await UserDialogs.Instance.AlertAsync(Catalog.GetValue("ErrorSavingToCalendar"));
							}

							// The success message appears even if the calendar write failed.
							// Clearing the flag makes later saves act as updates and enables
							// gallery and survey navigation.
							await UserDialogs.Instance.AlertAsync(Catalog.GetValue("SaveSuccess"));
							isNewContactEvent = false;
						}
						else
						{
							await UserDialogs.Instance.AlertAsync(Catalog.GetValue("ErrorSuccess"));
						}

					}

				}
			}
		}

		/// <summary>
		/// Returns false on any exception. A failed removal is swallowed separately so that adding
		/// can still go ahead. The title uses the enum name, e.g. "Visit - " followed by the place
		/// name.
		/// </summary>
		async Task<bool> SaveToLocalCalendar()
		{
			try
			{
				var success = false;


				string idCalendarModel = eventContact.CorrelationId;

				try
				{
					success = await CalendarS.RemoveFromCalendar(idCalendarModel);
				}
				catch (Exception)
				{ }


				string title = $"{eventContact.EventType} - {eventContact.PlaceName}";

				DateTime startDate = TimeToString.ToDateTime(eventContact.StartDate);
				DateTime endDate = TimeToString.ToDateTime(eventContact.EndDate);

				CalendarModel calendarModel = new CalendarModel()
				{
					ID = idCalendarModel,
					Title = title,
					Description = eventContact.ContactName + " " + eventContact.ContactSurname + "\n\n" + eventContact.Reporting,
					Location = eventContact.Address,
					StartDate = startDate,
					EndDate = endDate
				};

				success = await CalendarS.AddToCalendar(calendarModel);

				return success;
			}
			catch (Exception)
			{
			}

			return false;
		}

		public async Task DeleteEvent()
		{
			string eventTypeString = _eventType == LeadContactEventType.Event ? "Event" : "Visit";

			bool mustdel = await UserDialogs.Instance.ConfirmAsync(Catalog.GetValue("ConfirmDelete" + eventTypeString));

			if (mustdel)
			{
				var load = UserDialogs.Instance.Loading();

				string idCalendarModel = eventContact.CorrelationId;

				var resp = await LeadModule.DeleteEventContact(eventContact);

				// The calendar entry is removed whatever the server result was.
				await CalendarS.RemoveFromCalendar(idCalendarModel);

				load?.Dispose();

				if (resp)
				{
					await UserDialogs.Instance.AlertAsync(Catalog.GetValue(eventTypeString + "DeleteSuccess"));

					// The page is left only when the server deletion succeeded.
					await Navigator.PopAsync();
				}
				else
				{
					await UserDialogs.Instance.AlertAsync(Catalog.GetValue("DeleteError"));
				}

			}
		}

		public async Task GoToGallery()
		{
			string eventTypeString = _eventType == LeadContactEventType.Event ? "Event" : "Visit";

			if (!isNewContactEvent)
			{
				// The gallery is keyed by the correlation id, which exists only after a save.
				await Navigator.PushAsync(Build.ViewModel(() => new LeadGalleryPageViewModel(Context, eventContact.CorrelationId)));
			}
			else
			{
				await UserDialogs.Instance.AlertAsync(Catalog.GetValue("MustSave" + eventTypeString + "First"));
			}
		}

		public async Task CreateSurvey()
		{
			string eventTypeString = _eventType == LeadContactEventType.Event ? "Event" : "Visit";

			if (!isNewContactEvent)
			{
				if (!String.IsNullOrEmpty(_surveyPage))
				{
					// The survey page receives the event's correlation id under the
					// "leadContactEvent" key.
					var par = new JObject();
					par.Add("leadContactEvent", eventContact.CorrelationId);
					await Pages.NavigatePage(_surveyPage, Navigator, options: par);
				}
				else
				{
					await UserDialogs.Instance.AlertAsync(Catalog.GetValue("NoSurvey"));
				}

			}
			else
			{
				await UserDialogs.Instance.AlertAsync(Catalog.GetValue("MustSave" + eventTypeString + "First"));
			}
		}


		/// <summary>
		/// Exceptions are written to the console and swallowed, so any fields assigned before the
		/// failure keep their new values.
		/// </summary>
		void PopulateModelWithUserData()
		{
			try
			{
				DateTime start = startDateCombo.SelectedDate;
				DateTime end = endDateCombo.SelectedDate;

				eventContact.StartDate = TimeToString.FromDateTime(start);
				eventContact.EndDate = TimeToString.FromDateTime(end);
				eventContact.Address = address.Text ?? "";
				eventContact.Reporting = note.Text ?? "";


			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
			}
		}


		void InitSaveControlModel()
		{
			saveControlEventContact.StartDate = eventContact.StartDate;
			saveControlEventContact.EndDate = eventContact.EndDate;
			saveControlEventContact.Address = eventContact.Address;
			saveControlEventContact.Reporting = eventContact.Reporting;
		}

		/// <summary>
		/// As a side effect this writes the current cell values into the model. It then compares
		/// the four editable fields with the snapshot taken on Appearing.
		/// </summary>
		protected bool CheckEventSaved()
		{

			PopulateModelWithUserData();

			if (saveControlEventContact.StartDate.Equals(eventContact.StartDate)
				&& saveControlEventContact.EndDate.Equals(eventContact.EndDate)
				&& saveControlEventContact.Address.Equals(eventContact.Address)
				&& saveControlEventContact.Reporting.Equals(eventContact.Reporting))
			{
				return true;
			}

			return false;
		}

	}
}
