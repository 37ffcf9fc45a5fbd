/*
 * Opens the given link through the IUserCommand service resolved from the default container
 * instead of showing content itself. The link opens on the first Appearing after each Load, under
 * a loading dialog. Later appearances do nothing until Load runs again.
 */
using System;
using System.Threading.Tasks;
using AppCore.Interfaces;
using Acr.UserDialogs;
using EventsApp.Core.Interfaces;
using Nostromo;

namespace EventsApp.Core
{
    public class WebLinkPageViewModel : BaseViewModel
    {
        private string _link;
        private IUserCommand userCommand;

        public WebLinkPageViewModel(IAppCoreContext context, string link) : base(context)
        {
            _link = link;
            userCommand = Container.Default.Resolve<IUserCommand>();
        }

        private bool first;

        public override void Load()
        {
            base.Load();
            first = true;
        }

        public override async Task Appearing()
        {
            await base.Appearing();
            if (first)
            {
                first = false;
                using (UserDialogs.Instance.Loading())
                {
                    userCommand.OpenUri(_link);
                }
            }
        }
    }
}
