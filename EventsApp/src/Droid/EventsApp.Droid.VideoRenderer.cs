/*
 * Bridges a Forms VideoView to a VideoViewEx. On first attach it creates the native player view
 * with a black background and a media controller, then loads the element's Url. Later Url changes
 * reload the video, and a true StoppedRequest stops playback.
 */
using Android.Runtime;
using System.ComponentModel;
using Xamarin.Forms.Platform.Android;
using Android.Widget;
using Android.Media;
using Android.Content.PM;
using Android.Webkit;
using Android.Views;

namespace EventsApp.Droid
{
	internal class VideoRenderer : ViewRenderer
	{
		VideoViewEx nativeView;

		public VideoRenderer (Android.Content.Context context) : base (context)
		{
		}
		protected override void OnElementChanged (ElementChangedEventArgs<Xamarin.Forms.View> e)
		{
			base.OnElementChanged (e);

			if (Control == null) {
				nativeView = new VideoViewEx(Context);
				nativeView.SetBackgroundColor (Android.Graphics.Color.Black);

				var mediaController = new MediaController(Context);
				mediaController.SetAnchorView(nativeView);
				mediaController.SetMediaPlayer(nativeView);

				nativeView.SetMediaController(mediaController);

				SetNativeControl(nativeView);

				// An empty Url leaves the view idle until a non-empty one arrives through a Url
				// change.
				setVideoUrl();
			}
		}

		protected override void OnMeasure (int widthMeasureSpec, int heightMeasureSpec)
		{
			nativeView.Measure (widthMeasureSpec, heightMeasureSpec);
			base.OnMeasure (widthMeasureSpec, heightMeasureSpec);
		}

		protected override void OnLayout (bool changed, int l, int t, int r, int b)
		{
			base.OnLayout (changed, l, t, r, b);
			// The native view fills the renderer in local coordinates; for l=10 and r=310 it is
			// laid out 300 pixels wide.
			nativeView.Layout (0, 0, r - l, b - t);
		}
		protected override void OnElementPropertyChanged (object sender, PropertyChangedEventArgs e)
		{
			base.OnElementPropertyChanged (sender, e);

			switch (e.PropertyName) {
			case "Url":
				if (nativeView != null) {
						setVideoUrl ();
				}
				break;
			case "StoppedRequest":
				if (nativeView != null && (Element as VideoView).StoppedRequest)
					nativeView.StopPlayback ();
				break;
			}
		}

		void setVideoUrl ()
		{
			var url = (Element as VideoView).Url;
			if (!string.IsNullOrEmpty(url))
			{
				nativeView.SetVideoPath (url);
				nativeView.Start ();
			}
		}
	}
	
}
