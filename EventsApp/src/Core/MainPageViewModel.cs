/*
 * Hosts the footer buttons. On first appearing it builds one button per entry of the payload's
 * "buttons" array, each with its page view model, and sorts them by Ordine. The burger menu page
 * is fetched in parallel. A constructor pipeline listens for page-update notifications while the
 * page is visible and refreshes the matching button's page. Any failure while building shows an
 * error and pops the page.
 */
using AppCore.Interfaces;
using Nostromo;
using Nostromo.Interfaces;
using Nostromo.Navigation;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;
using AppPagesModule;
using Newtonsoft.Json.Linq;
using Acr.UserDialogs;

namespace EventsApp.Core
{
    public class MainPageViewModel : BaseViewModel
    {
        AppPage _page;

        private readonly NotificationModule notifications;

        private ObservableCollection<FooterButtonModel> footerButtons;
        public ObservableCollection<FooterButtonModel> FooterButtons
        {
            get => footerButtons;
            set { this.RaiseAndSetIfChanged(ref footerButtons, value); }
        }
        
        public override void Attached()
        {
            base.Attached();
        }

        public override void Detached()
        {
            base.Detached();
        }

        /// <summary>
        /// Guards CreatePage so the footer is built only on the first appearance. The flag is
        /// cleared before the call, so a failed build is not retried.
        /// </summary>
        bool first = true;
        
        public MainPageViewModel(IAppCoreContext context, AppPage page) : base(context)
        {
            _page = page;
            notifications = context.ResolveModule<NotificationModule>();
            FooterButtons = new ObservableCollection<FooterButtonModel>();

            // Pairs each page-update id with the current button collection. Switch drops the
            // subscription for a replaced collection, so updates are matched against the latest
            // FooterButtons.
            var buttonsAndUpdate = this.WhenAnyValue(x => x.FooterButtons)
                .Select(x =>
                {
                    return notifications.PageUpdated()
                        .Select(updPage =>
                        {
                            return Tuple.Create(x, updPage);
                        });
                })
                .Switch();

            this.WhenAnyValue(x => x.Visible)
                .Select(visible =>
                {
                    // While the page is hidden the stream switches to Never, so updates arriving
                    // then are dropped rather than queued.
                    return visible ? buttonsAndUpdate : Observable.Never<Tuple<ObservableCollection<FooterButtonModel>, string>>();
                })
                .Switch()
                .Subscribe(data =>
                {
                    var buttons = data.Item1;
                    var updatedPage = data.Item2;

                    // Only the first button whose page view model is a BaseViewModel with a
                    // matching PageId is notified and has its Title cleared.
                    var button = buttons.Where(x => ((x.PageViewModel as BaseViewModel)?.PageId) == updatedPage).FirstOrDefault();

                    if (button != null)
                    {
                        (button.PageViewModel as BaseViewModel).NotifyPageUpdated();
                        (button.PageViewModel as BaseViewModel).Title = null;
                    }
                });

        }

        public override async Task Appearing()
        {
            using (Loader.Loading())
            {
                // base.Appearing and the first-time build run on the thread pool, and the loader
                // stays up until both finish.
                await Task.Run(async () =>
                {
                    await base.Appearing();
                    if (first)
                    {
                        first = false;
                        await CreatePage();
                    }
                });
            }
        }

        async Task CreatePage()
        {
            try
            {
                List<FooterButtonModel> buttons = null;

                // Each entry becomes a one-shot async conversion. CombineLatest emits once every
                // conversion has produced its button, and FirstAsync takes that list. OrderBy is
                // stable, so Ordine values 2, 1, 1 give the two 1s in payload order, then the 2.
                var buttonsObs = _page.Payload["buttons"].Select(t =>
                {
                    return Observable.FromAsync(() =>
                    {
                        return ConvertToButtonFooter(t);
                    });
                })
                .CombineLatest()
                .ObserveOn(TaskPoolScheduler.Default)
                .Select(list => list.OrderBy(c => c.Ordine).ToList())
                .FirstAsync();

                // FooterButtons is assigned only after both the buttons and the burgermenu page
                // have loaded.
                await Task.WhenAll(
                    Task.Run(async () =>
                    {
                        buttons = await buttonsObs;
                    }),
                    Pages.AppPages.FetchAppPage("burgermenu", false, null, default(TimeSpan), default(TimeSpan), null));

                FooterButtons = new ObservableCollection<FooterButtonModel>(buttons);
            }
            catch (Exception)
            {
                await UserDialogs.Instance.AlertAsync(Catalog.GetValue("ErrorPageCreation"));
                await this.Navigator.PopAsync();
            }
        }

        /// <summary>
        /// Title takes the entry's iconName value. A missing key or a non-integer ordine throws,
        /// and CreatePage's catch turns that into the error alert.
        /// </summary>
        private Task<FooterButtonModel> ConvertToButtonFooter(JToken arg)
        {
            return Task.Run(async () =>
            {
                FooterButtonModel footerbutton = new FooterButtonModel()
                {
                    Title = arg["iconName"].ToString(),
                    Ordine = arg["ordine"].ToObject<int>(),
                    PageViewModel = await Pages.GetPageViewModel(arg["routeTo"].ToString(), null, Navigator)
                };
                return footerbutton;
            });
        }
    }
}
