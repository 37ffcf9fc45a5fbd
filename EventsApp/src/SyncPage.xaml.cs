/*
 * Shows a splash icon that pulses on a background task while the page is visible, and fires the
 * view model's Signal once it is waiting. OnAppearing starts the pulse loop with a fresh
 * cancellation source, and stopHeartBeat cancels it from OnDisappearing or from the loop itself
 * just before signaling. The loop and stopHeartBeat share the cts field, and the loop uses
 * splashCycle to require at least one completed pass before it signals.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using EventsApp.Core;
using Nostromo;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
    [ViewForAttribute(typeof(SyncPageViewModel))]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SyncPage : ViewPage
    {
        /// <summary>
        /// Owned by the current pulse loop; set to null once stopped, so a second stopHeartBeat
        /// call does nothing.
        /// </summary>
        private System.Threading.CancellationTokenSource cts;

        /// <summary>
        /// Counts loop passes that ended without signaling; it is not reset when the page
        /// reappears.
        /// </summary>
        private int splashCycle;

        private AppCore.Logging.ILog logger = AppCore.Logging.LogProvider.GetCurrentClassLogger();

        public SyncPage()
        {
            this.InitializeComponent();

            NavigationPage.SetHasNavigationBar(this, false);

            if (Globals.iOSFullScreenSplash && Device.RuntimePlatform == Device.iOS)
            {
                // With the All flags, the bounds (0,0,1,1) are proportions, so the icon fills the
                // whole layout.
                AbsoluteLayout.SetLayoutFlags(this.SplashIcon, AbsoluteLayoutFlags.All);
                AbsoluteLayout.SetLayoutBounds(this.SplashIcon, new Rectangle(0, 0, 1, 1));
                this.SplashIcon.Aspect = Aspect.AspectFit;
            }

            if (Globals.AndroidFullScreenSplash && Device.RuntimePlatform == Device.Android)
            {
                AbsoluteLayout.SetLayoutFlags(this.SplashIcon, AbsoluteLayoutFlags.All);
                AbsoluteLayout.SetLayoutBounds(this.SplashIcon, new Rectangle(0, 0, 1, 1));
                this.SplashIcon.Aspect = Aspect.Fill;
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            this.launchHeartBeat();
        }

        private void launchHeartBeat()
        {
            // Releases the source from an earlier appearance before the new loop gets its own
            // token.
            this.cts?.Dispose();
            this.cts = new System.Threading.CancellationTokenSource();

            var ct = this.cts.Token;

            Task.Run(async () =>
            {
                try
                {
                    // A cancellation during this delay throws, which the catch below logs.
                    await Task.Delay(50, ct);

                    while (!ct.IsCancellationRequested)
                    {
                        if (Globals.SplashHeartbeat)
                        {
                            // With the heartbeat on, one pass is five 450 ms scales, about 2.25 s,
                            // checking for cancellation between steps.
                            await this.SplashIcon.ScaleTo(1.1, 450, Easing.CubicOut);

                            if (ct.IsCancellationRequested)
                            {
                                break;
                            }

                            await this.SplashIcon.ScaleTo(0.95, 450, Easing.CubicIn);

                            if (ct.IsCancellationRequested)
                            {
                                break;
                            }

                            await this.SplashIcon.ScaleTo(1.1, 450, Easing.CubicOut);

                            if (ct.IsCancellationRequested)
                            {
                                break;
                            }

                            await this.SplashIcon.ScaleTo(0.95, 450, Easing.CubicIn);

                            if (ct.IsCancellationRequested)
                            {
                                break;
                            }

                            await this.SplashIcon.ScaleTo(1.1, 450, Easing.CubicOut);
                        }

                        if (!(this.ViewModel is SyncPageViewModel))
                        {
                            this.logger.Warn("Viewmodel is null? too early...");
                        }

                        // Needs splashCycle > 0, so signaling happens only after at least one full
                        // pass.
                        if ((this.ViewModel as SyncPageViewModel)?.WaitingForSignal == true && this.splashCycle > 0)
                        {
                            // Stops the pulse before running Signal, and returns so the exit log
                            // below is skipped.
                            this.stopHeartBeat();
                            await (this.ViewModel as SyncPageViewModel).Signal.Execute();
                            return;
                        }
                        else
                        {
                            this.splashCycle += 1;
                        }
                    }
                }
                catch (Exception e)
                {
                    this.logger.Error(e.ToString());
                }

                // Reached after cancellation or an exception, which means Signal was not executed.
                this.logger.Error("EXITING WITHOUT SIGNALING");
            }, ct);
        }

        private void stopHeartBeat()
        {
            if (this.cts != null)
            {
                this.cts?.Cancel();
                this.cts?.Dispose();
                // Halts any scale animation still running, since cancelling the token does not
                // stop an animation already in progress.
                this.SplashIcon.AbortAnimation("ScaleTo");
                this.cts = null;
            }
        }

        protected override void OnDisappearing()
        {
            this.stopHeartBeat();
            base.OnDisappearing();
        }


    }
}
