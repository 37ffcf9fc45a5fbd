// Stand-in for Acr.UserDialogs (UserDialogs.Instance): each dialog is shown on the text screen over
// the page, numbered, and answered there (`tap N`, `type N VALUE`, `back`); its Task completes
// with the answer.
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms.Platform.Text;

namespace Acr.UserDialogs
{
    public class UserDialogs : IUserDialogs
    {
        public static IUserDialogs Instance { get; } = new UserDialogs();

        public Task AlertAsync(string message, string title = null, string okText = null)
        {
            var answer = new TaskCompletionSource<bool>();
            Screen.Show(new Dialog { Title = title ?? "Alert", Message = message, Back = () => answer.TrySetResult(true) }
                .Button(okText ?? "OK", () => answer.TrySetResult(true)));
            return answer.Task;
        }

        public Task AlertAsync(AlertConfig config)
        {
            // Only Message is passed on, so the dialog is always titled "Alert" with an "OK"
            // button and AndroidStyleId is ignored, where Acr.UserDialogs applies the config's
            // style to the native alert.
            return AlertAsync(config.Message);
        }

        public void Alert(string message)
        {
            AlertAsync(message);
        }

        public Task<bool> ConfirmAsync(string message, string title = null, string okText = null, string cancelText = null)
        {
            var answer = new TaskCompletionSource<bool>();
            Screen.Show(new Dialog { Title = string.IsNullOrEmpty(title) ? "Confirm" : title, Message = message, Back = () => answer.TrySetResult(false) }
                .Button(okText ?? "OK", () => answer.TrySetResult(true))
                .Button(cancelText ?? "Cancel", () => answer.TrySetResult(false)));
            return answer.Task;
        }

        public Task<bool> ConfirmAsync(ConfirmConfig config)
        {
            return ConfirmAsync(config.Message, null, config.OkText, config.CancelText);
        }

        public IProgressDialog Loading(string title = null)
        {
            var dialog = new Dialog { Title = string.IsNullOrEmpty(title) ? "Loading" : title };
            Screen.Show(dialog);
            return new Shown(dialog);
        }

        public void ActionSheet(ActionSheetConfig config)
        {
            var dialog = new Dialog { Title = "Choose", Back = config.Cancel?.Action ?? (() => { }) };
            foreach (var option in config.Cancel == null ? config.Options : config.Options.Concat(new[] { config.Cancel }))
            {
                dialog.Button(option.Text, option.Action);
            }
            Screen.Show(dialog);
        }

        public Task<string> ActionSheetAsync(string title, string cancel, string destructive, CancellationToken? cancelToken = null, params string[] buttons)
        {
            var answer = new TaskCompletionSource<string>();
            var dialog = new Dialog { Title = title, Back = () => answer.TrySetResult(cancel) };
            foreach (var text in new[] { destructive }.Concat(buttons).Concat(new[] { cancel }).Where(t => t != null))
            {
                dialog.Button(text, () => answer.TrySetResult(text));
            }
            cancelToken?.Register(() =>
            {
                Screen.Close(dialog);
                answer.TrySetCanceled();
            });
            Screen.Show(dialog);
            return answer.Task;
        }

        public IDisposable Toast(string message)
        {
            return Toast(new ToastConfig(message));
        }

        public IDisposable Toast(ToastConfig config)
        {
            var dialog = new Dialog { Title = "Toast", Message = config.Message, Blocking = false };
            Screen.Show(dialog);
            if (config.Duration.TotalMilliseconds < int.MaxValue)
            {
                Task.Delay(config.Duration).ContinueWith(_ => Screen.Close(dialog));
            }
            return new Shown(dialog);
        }

        public Task<DatePromptResult> DatePromptAsync(DatePromptConfig config)
        {
            var answer = new TaskCompletionSource<DatePromptResult>();
            var date = config.SelectedDate;
            var dialog = new Dialog { Title = "Date (type yyyy-MM-dd)", Value = $"{date:yyyy-MM-dd}", Back = () => answer.TrySetResult(new DatePromptResult(false, config.SelectedDate)) };
            // The date is typed instead of picked on a native date picker as in Acr.UserDialogs;
            // text that DateTime.Parse can't read throws FormatException from this callback and
            // leaves date unchanged.
            dialog.Input = text =>
            {
                date = DateTime.Parse(text);
                dialog.Value = $"{date:yyyy-MM-dd}";
            };
            Screen.Show(dialog
                .Button("OK", () => answer.TrySetResult(new DatePromptResult(true, date)))
                .Button("Cancel", dialog.Back));
            return answer.Task;
        }

        public Task<TimePromptResult> TimePromptAsync(TimePromptConfig config)
        {
            var answer = new TaskCompletionSource<TimePromptResult>();
            var time = config.SelectedTime;
            var dialog = new Dialog { Title = "Time (type HH:mm)", Value = $"{time:hh\\:mm}", Back = () => answer.TrySetResult(new TimePromptResult(false, config.SelectedTime)) };
            dialog.Input = text =>
            {
                time = TimeSpan.Parse(text);
                dialog.Value = $"{time:hh\\:mm}";
            };
            Screen.Show(dialog
                .Button("OK", () => answer.TrySetResult(new TimePromptResult(true, time)))
                .Button("Cancel", dialog.Back));
            return answer.Task;
        }

        /// <summary>A shown dialog that closes when disposed.</summary>
        class Shown : IProgressDialog
        {
            readonly Dialog dialog;

            public Shown(Dialog dialog)
            {
                this.dialog = dialog;
            }

            public void Dispose()
            {
                Screen.Close(dialog);
            }
        }
    }
}
