/*
 * Content view that holds a video URL and a stop request flag as bindable properties, so both can
 * be set through bindings and their changes observed. Url starts as an empty string and
 * StoppedRequest as false.
 */
using System;
using Xamarin.Forms;

namespace EventsApp
{
    public class VideoView : ContentView
    {
        public static readonly BindableProperty UrlProperty =
          BindableProperty.Create("Url", typeof(String), typeof(VideoView), String.Empty);

        public static readonly BindableProperty StoppedRequestProperty =
            BindableProperty.Create("StoppedRequest", typeof(Boolean), typeof(VideoView), false);

        public string Url
        {
            get { return (string)GetValue(UrlProperty); }
            set { SetValue(UrlProperty, value); }
        }

        public Boolean StoppedRequest
        {
            get { return (bool)GetValue(StoppedRequestProperty); }
            set { SetValue(StoppedRequestProperty, value); }
        }
    }
}
