using Nostromo.Interfaces;

namespace Nostromo.Navigation
{
    /// <summary>
    /// Back-navigation settings: PopToRoot goes back to the first page, or with NewRoot replaces
    /// the whole stack by that view model's page.
    /// </summary>
    public class NavigationSettings : NavigatorSettings
    {
        public bool PopToRoot { get; set; }

        public IPageViewModel NewRoot { get; set; }
    }
}
