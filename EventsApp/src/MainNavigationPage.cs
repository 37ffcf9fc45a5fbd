/*
 * Navigation page that tells view models when it is attached to or removed from a parent. It calls
 * Attached or Detached on each view model of the pages in its stack, and then on its own.
 */
using System.Linq;
using EventsApp.Core;
using Xamarin.Forms;

namespace EventsApp
{
    public class MainNavigationPage : NavigationPage
    {
        public MainNavigationPage()
        {
        }

        public MainNavigationPage(Page root) : base(root)
        {
        }
        
        protected override void OnParentSet()
        {
            base.OnParentSet();
            var parent = Parent;
            // Distinct gives a view model shared by several pages only one call, and OfType drops
            // null and non-BaseViewModel contexts.
            var models = 
                (from x in Navigation.NavigationStack 
                    select x?.BindingContext).Distinct().OfType<BaseViewModel>();
            models.ToList().ForEach(x =>
            {
                if (parent != null)
                    x.Attached();
                else
                    x.Detached();
            });
            
            var vm = BindingContext as BaseViewModel;
            if (vm != null)
            {
                if (parent != null)
                    vm.Attached();
                else
                    vm.Detached();
            }
        }
    }
}
