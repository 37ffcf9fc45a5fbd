/*
 * Contract for handing links, phone numbers, email addresses, coordinates and addresses to other
 * apps, plus running an action on the main thread.
 */
using System;

namespace EventsApp.Core.Interfaces
{
    public interface IUserCommand
    {
        void OpenUri(string link);
        void OpenPhone(string phone);
        void OpenEmail(string email);
        void OpenMap(string lat, string lon);
        void OpenMapAddress(string address);
        bool OpenApp(String urlSchema);

        void OpenInMainThread(Action action);
    }
}
