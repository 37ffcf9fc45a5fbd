using System.Threading.Tasks;

namespace Nostromo.Interfaces
{
    /// <summary>
    /// A screen's view model: Build.ViewModel loads it once, the page calls Appearing and
    /// Disappearing, and it navigates through its Navigator.
    /// </summary>
    public interface IPageViewModel
    {
        IPageNavigator Navigator { get; set; }

        string Title { get; }

        void Load();

        Task Appearing();

        Task Disappearing();
    }
}
