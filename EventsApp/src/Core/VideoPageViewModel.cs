/*
 * Holds the URL a video view plays and a command that pops this page off the navigation stack. The
 * URL is set once, in the constructor.
 */
using System;
using System.Windows.Input;
using AppCore.Interfaces;
using Nostromo.Navigation;
using ReactiveUI;

namespace EventsApp.Core
{
    public class VideoPageViewModel : BaseViewModel
    {
        public ICommand CloseCommand { get; set; }

        private string videoSource;
        public string VideoSource
        {
            get => videoSource;
            set { this.RaiseAndSetIfChanged(ref videoSource, value); }
        }

        public VideoPageViewModel(IAppCoreContext context, string videoUrl) : base(context)
        {
            VideoSource = videoUrl;
            CloseCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                await Navigator.PopAsync();
            });
        }
    }
}
