using System.Threading.Tasks;
using Nostromo.Navigation;

namespace Nostromo.Interfaces
{
    /// <summary>
    /// Moves between view models. Implementers only provide NavigateToAsync and BackAsync; the
    /// other moves are expressed through them with the matching settings.
    /// </summary>
    public interface IPageNavigator
    {
        Task NavigateToAsync(IPageViewModel viewmodel, NavigatorSettings settings);

        Task BackAsync(NavigatorSettings settings);

        Task PushAsync(IPageViewModel viewModel, bool animated = true)
            => NavigateToAsync(viewModel, new NavigatorSettings { UsePlatformAnimation = animated });

        Task PushModalAsync(IPageViewModel viewModel, bool animated = true)
            => NavigateToAsync(viewModel, new NavigatorSettings { IsModal = true, UsePlatformAnimation = animated });

        Task PopAsync(bool animated = true)
            => BackAsync(new NavigatorSettings { UsePlatformAnimation = animated });

        Task PopModalAsync(bool animated = true)
            => BackAsync(new NavigatorSettings { IsModal = true, UsePlatformAnimation = animated });

        Task PopToRootAsync(bool animated = true)
            => BackAsync(new NavigationSettings { PopToRoot = true, UsePlatformAnimation = animated });

        /// <summary>
        /// The view model becomes the only page of the stack.
        /// </summary>
        Task SetNewRootAsync(IPageViewModel viewModel, bool animated = true)
            => BackAsync(new NavigationSettings { PopToRoot = true, NewRoot = viewModel, UsePlatformAnimation = animated });
    }
}
