// Stand-in for Acr.UserDialogs: the configurations and results of its dialogs (only the members
// the app sets or reads).
using System;
using System.Collections.Generic;

namespace Acr.UserDialogs
{
    public class AlertConfig
    {
        public string Message { get; set; }

        /// <summary>An Android style resource; the text screen has no styles.</summary>
        public int? AndroidStyleId { get; set; }
    }

    public class ConfirmConfig
    {
        public string Message { get; set; }

        /// <summary>
        /// Null unless set, unlike Acr.UserDialogs, whose ConfirmConfig starts with its default OK
        /// and Cancel texts; ConfirmAsync here falls back to "OK" and "Cancel" while these stay
        /// null.
        /// </summary>
        public string OkText { get; set; }

        public string CancelText { get; set; }
    }

    public class ActionSheetOption
    {
        public ActionSheetOption(string text, Action action = null)
        {
            Text = text;
            Action = action;
        }

        public string Text { get; }

        public Action Action { get; }
    }

    public class ActionSheetConfig
    {
        public IList<ActionSheetOption> Options { get; set; } = new List<ActionSheetOption>();

        public ActionSheetOption Cancel { get; set; }
    }

    public class ToastConfig
    {
        public ToastConfig(string message)
        {
            Message = message;
        }

        public string Message { get; }

        public TimeSpan Duration { get; set; } = TimeSpan.FromSeconds(3);
    }

    public class DatePromptConfig
    {
        public DateTime SelectedDate { get; set; }
    }

    public class DatePromptResult
    {
        public DatePromptResult(bool ok, DateTime selectedDate)
        {
            Ok = ok;
            SelectedDate = selectedDate;
        }

        public bool Ok { get; }

        public DateTime SelectedDate { get; }
    }

    public class TimePromptConfig
    {
        public TimeSpan SelectedTime { get; set; }
    }

    public class TimePromptResult
    {
        public TimePromptResult(bool ok, TimeSpan selectedTime)
        {
            Ok = ok;
            SelectedTime = selectedTime;
        }

        public bool Ok { get; }

        public TimeSpan SelectedTime { get; }
    }
}
