/*
 * Runs the OnNavigate callback, if one is set, just before each navigation from a menu entry.
 * CreateOnAppearing is false, so content is not created on appearing.
 */
using AppCore.Interfaces;
using AppPagesModule;
using Nostromo.Navigation;
using System;
using System.Threading.Tasks;

namespace EventsApp.Core
{
    public class BurgerMenuViewModel : ListPageViewModel
    {
        public Action OnNavigate;

        public BurgerMenuViewModel(IAppCoreContext context, AppPage page, string pageId) : base(context, page, pageId)
        { }

        protected override async Task BeforeNavigateFromMenu()
        {
            OnNavigate?.Invoke();
        }

        public override bool CreateOnAppearing => false;
    }
}
