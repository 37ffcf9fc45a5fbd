// Stand-in for Acr.UserDialogs (IUserDialogs): the dialogs the app opens; the stand-in shows them on
// the text screen and takes the answers there.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Acr.UserDialogs
{
    public interface IUserDialogs
    {
        Task AlertAsync(string message, string title = null, string okText = null);

        Task AlertAsync(AlertConfig config);

        void Alert(string message);

        Task<bool> ConfirmAsync(string message, string title = null, string okText = null, string cancelText = null);

        Task<bool> ConfirmAsync(ConfirmConfig config);

        IProgressDialog Loading(string title = null);

        void ActionSheet(ActionSheetConfig config);

        Task<string> ActionSheetAsync(string title, string cancel, string destructive, CancellationToken? cancelToken = null, params string[] buttons);

        IDisposable Toast(string message);

        IDisposable Toast(ToastConfig config);

        Task<DatePromptResult> DatePromptAsync(DatePromptConfig config);

        Task<TimePromptResult> TimePromptAsync(TimePromptConfig config);
    }

    /// <summary>A progress dialog: shown until disposed.</summary>
    public interface IProgressDialog : IDisposable
    {
    }
}
