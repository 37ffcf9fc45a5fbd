/*
 * Plays the bound video above a small centred label with its address, on a black page. It shows
 * one close item in place of the base page's navigation items and stops playback when the page
 * leaves view.
 */
using EventsApp.Core;
using EventsApp.Core.Interfaces;
using Nostromo;
using Xamarin.Forms;

namespace EventsApp
{
    /// <summary>
    /// Plays the video of a "video:url" route (VideoPageViewModel.VideoSource), with its address
    /// underneath and a close item that goes back.
    /// </summary>
    [ViewFor(typeof(VideoPageViewModel))]
    public class VideoPage : ViewPage
    {
        readonly VideoView video = new VideoView { VerticalOptions = LayoutOptions.FillAndExpand };

        public VideoPage()
        {
            BackgroundColor = Color.Black;
            video.SetBinding(VideoView.UrlProperty, nameof(VideoPageViewModel.VideoSource));
            var address = new Label { TextColor = Color.White, FontSize = 12, HorizontalTextAlignment = TextAlignment.Center };
            address.SetBinding(Label.TextProperty, nameof(VideoPageViewModel.VideoSource));
            Content = new StackLayout { Children = { video, address } };
        }

        protected override void SetNavbarIcons()
        {
            // The close item takes the view model's CloseCommand when the view model is a
            // VideoPageViewModel, and gets no command otherwise.
            ToolbarItems.Add(new ToolbarItem
            {
                IconImageSource = PeldeTia.Utils.GetImageSource("{{fal-times}}", 25, colorHelper.GetColor(ColorTheme.SecondaryColor)),
                Command = (ViewModel as VideoPageViewModel)?.CloseCommand
            });
        }

        protected override void OnDisappearing()
        {
            // This is set every time the page leaves view, before the base handling tells the view
            // model.
            video.StoppedRequest = true;
            base.OnDisappearing();
        }
    }
}
