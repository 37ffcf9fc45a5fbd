/*
 * Holds the display state for one lead contact event row and raises ReactiveUI change
 * notifications so that the derived text refreshes when its inputs change. The derived text is the
 * full name, the two date strings and the type letter. The name and date setters also raise
 * changes for the derived properties they feed. The date strings are built from DateFormat and
 * TimeFormat, so those two should be set before the strings are shown.
 */
using System;
using AppPagesModule;
using ReactiveUI;

namespace EventsApp.Core
{
	public class LeadContactEventCellViewModel : BaseCellViewModel
	{
		public LeadContactEventCellViewModel()
		{
		}

		LeadContactEventType eventType;
		public LeadContactEventType EventType
		{
			get => eventType;
			// Only EventTypeChar is notified here, so bindings to EventType itself receive no
			// change notification.
			set
			{
				eventType = value;
				this.RaisePropertyChanged(nameof(EventTypeChar));
			}
		}

		bool surveyCompleted;
		public bool SurveyCompleted
		{
			get => surveyCompleted;
			set => this.RaiseAndSetIfChanged(ref surveyCompleted, value);
		}

		string _correlationId;
		public string CorrelationId
		{
			get => _correlationId;
			set => this.RaiseAndSetIfChanged(ref _correlationId, value);
		}

		string placeName;
		public string PlaceName
		{
			get => placeName;
			set => this.RaiseAndSetIfChanged(ref placeName, value);
		}

		string contactName;
		public string ContactName
		{
			get => contactName;
			set
			{
				this.RaiseAndSetIfChanged(ref contactName, value);
				this.RaisePropertyChanged(nameof(ContactFullName));
			}
		}

		string contactSurname;
		public string ContactSurname
		{
			get => contactSurname;
			set
			{
				this.RaiseAndSetIfChanged(ref contactSurname, value);
				this.RaisePropertyChanged(nameof(ContactFullName));
			}
		}
		/// <summary>
		/// Concatenating a null name part gives an empty string, so a missing surname leaves a
		/// trailing space, e.g. "Anna ".
		/// </summary>
		public string ContactFullName => ContactName + " " + ContactSurname;

		DateTime startDate;
		public DateTime StartDate
		{
			get => startDate;
			set
			{
				this.RaiseAndSetIfChanged(ref startDate, value);
				RaiseDateStringsChanged();
			}
		}

		DateTime endDate;
		public DateTime EndDate
		{
			get => endDate;
			set
			{
				this.RaiseAndSetIfChanged(ref endDate, value);
				RaiseDateStringsChanged();
			}
		}

		string _dateFormat;
		public string DateFormat
		{
			get => _dateFormat;
			set => this.RaiseAndSetIfChanged(ref _dateFormat, value);
		}

		string _timeFormat;
		public string TimeFormat
		{
			get => _timeFormat;
			set => this.RaiseAndSetIfChanged(ref _timeFormat, value);
		}

		public void RaiseDateStringsChanged()
		{
			this.RaisePropertyChanged(nameof(StartDateString));
			this.RaisePropertyChanged(nameof(EndDateString));
		}

		public string StartDateString
		{
			get
			{
				// When start and end fall on the same calendar day, this shows the date only and
				// EndDateString carries the time range, e.g. "10:00 - 11:00". When they fall on
				// different days, each string shows both date and time.
				if (StartDate.Date.Equals(endDate.Date))
				{
					return StartDate.ToString(DateFormat);
				}
				else
				{
					return StartDate.ToString($"{DateFormat} {TimeFormat}");
				}
			}
		}

		public string EndDateString
		{
			get
			{
				if (StartDate.Date.Equals(endDate.Date))
				{
					return StartDate.ToString(TimeFormat) + " - " + EndDate.ToString(TimeFormat);
				}
				else
				{
					return EndDate.ToString($"{DateFormat} {TimeFormat}");
				}
			}
		}

		/// <summary>
		/// Any type other than Event shows "V".
		/// </summary>
		public string EventTypeChar => EventType == LeadContactEventType.Event ? "E" : "V";
	}
}
