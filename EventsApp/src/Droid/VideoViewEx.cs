/*
 * Plays a video URL in a FrameLayout that wraps a SurfaceView and holds one MediaPlayer at a time.
 * SetVideoPath stores the URL, and Start creates and prepares a player on the thread pool.
 * OnPrepared sizes the surface, starts playback when AutoPlay is set and raises VideoReady.
 * Surface callbacks detach and reattach the player's display, and the IMediaPlayerControl members
 * let a MediaController drive the player.
 */
using System;
using Android.Content;
using Android.Content.PM;
using Android.Media;
using Android.Net;
using Android.Runtime;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using EventsApp.Droid;
using System.Threading;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly:ExportRenderer(typeof(EventsApp.Droid.VideoView), typeof(VideoRenderer))]
namespace EventsApp.Droid
{
	public class VideoViewEx :
	FrameLayout, ISurfaceHolderCallback, MediaPlayer.IOnPreparedListener,
	Android.Media.MediaPlayer.IOnErrorListener,
	MediaPlayer.IOnBufferingUpdateListener, MediaPlayer.IOnCompletionListener, Android.Media.MediaPlayer.IOnVideoSizeChangedListener, Android.Widget.MediaController.IMediaPlayerControl
	{
		private SurfaceView surface;
		private MediaController controller;
		/// <summary>
		/// Set when the surface is destroyed, so that SurfaceCreated and OnError know whether the
		/// player was running.
		/// </summary>
		bool _wasPlaying;
		private MediaPlayer mp;
		public EventHandler VideoReady;
		protected string _videoUrl;
		/// <summary>
		/// Path the current player was built for; Start reuses the player when the URL matches.
		/// </summary>
		string _currentPath = null;
		/// <summary>
		/// View size used for the last surface resize; a non-forced resize runs only when Width or
		/// Height differs from it.
		/// </summary>
		int lastWidth;
		int lastHeight;

		public bool AspectFill { get; set; }

		protected override void Dispose (bool disposing)
		{
			if (disposing) {
				if (controller != null) {
					if (controller.IsShowing)
						controller.Hide ();
					controller.SetAnchorView (null);
					controller = null;
				}
				if (mp != null) {
					mp.Release ();
					mp.Dispose ();
					mp = null;
				}
				surface.Dispose ();
			}
			base.Dispose (disposing);
		}

		public void SetMediaController(MediaController mediac)
		{
			// The controller is anchored to this view and drives it through the
			// IMediaPlayerControl members below.
			mediac.SetAnchorView(this);
			mediac.SetMediaPlayer(this);
			controller = mediac; 
		}

		public override bool OnTouchEvent (MotionEvent e)
		{
			if (controller != null)
			{
				if (controller.IsShowing)
					controller.Hide();
				else
					controller.Show();
			}
			// Returning false leaves the touch unconsumed after toggling the controller.
			return false;
		}

		public void StopPlayback() {
			if (mp != null) {
				// Stop can throw in some player states; the error is only logged and the player is
				// still released. Nulling mp makes the next Start build a new player even for the
				// same URL.
				try {
					if (mp.IsPlaying)
						mp.Stop();
				} catch (Exception x) {
					System.Console.WriteLine(x.Message);
				}
				mp.Release();
				mp = null;
			}
		}
		public void OnBufferingUpdate (MediaPlayer mp, int percent)
		{
			this.BufferPercentage = percent;
		}

		public void OnVideoSizeChanged (MediaPlayer mp, int width, int height)
		{
			this.VideoWidth = width;
			this.VideoHeight = height;
			// Not forced, so a size report resizes the surface only if the view's size also
			// changed since the last resize.
			this.updateSurface (false);
		}

		public event EventHandler Completion;

		public void OnCompletion (MediaPlayer mp)
		{
			if (Completion != null)
				Completion (this, new EventArgs ());
		}
		public bool OnError(Android.Media.MediaPlayer mediaPlayer, Android.Media.MediaError what, int extra)
		{
			if (mediaPlayer != null) {
				if (_wasPlaying)
					mediaPlayer.Stop ();
				mediaPlayer.Release ();
				mediaPlayer.Dispose ();
				mp = null;
			}
			// Returning true marks the error handled, so the player does not also report
			// completion.
			return true;
		}
		public VideoViewEx (Context ctx) : base(ctx)
		{
			this.surface = new SurfaceView(this.Context);
			this.surface.LayoutParameters = new LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent){
				Gravity = GravityFlags.Center
			};
			this.surface.Holder.AddCallback(this);
			this.surface.Holder.SetFormat (Android.Graphics.Format.Rgba8888);
			AddView (this.surface);
			// VideoWidth is still 0 here, so this call changes nothing until a size is known.
			this.updateSurface(false);
			this.KeepScreenOn = true;
			AspectFill = false;
			AutoPlay = true;
		}

		public void SurfaceChanged (Android.Views.ISurfaceHolder holder, Android.Graphics.Format format, int width, int height)
		{
		}

		public void SurfaceCreated (Android.Views.ISurfaceHolder h)
		{
			// A live player is reattached to the new surface. With no player, one that was playing
			// before the surface went away is rebuilt through Start.
			if (mp!=null) {
				mp.SetDisplay (h);
			} else if (_wasPlaying) {
				Start ();
			}
		}

		public void SurfaceDestroyed (Android.Views.ISurfaceHolder holder)
		{
			if (mp!=null) {
				_wasPlaying = mp.IsPlaying;
				mp.SetDisplay (null);
			}
		}

		public bool AutoPlay { get; set;}

		public virtual void OnPrepared (Android.Media.MediaPlayer mediaPlayer)
		{
			// mp may have been released while preparing; a null player skips setup.
			if (mp!=null) {
				this.VideoWidth = mediaPlayer.VideoWidth;
				this.VideoHeight = mediaPlayer.VideoHeight;
				this.updateSurface (true);
				if (AutoPlay) mp.Start ();
				this.surface.SetBackgroundResource (0);
				if (VideoReady!=null) VideoReady (this, new EventArgs ());
			}
		}

		public void SetVideoPath(string path)
		{
			_videoUrl = path;
		}

		public void Start()
		{
			try
			{
				this.updateSurface (true); //added to make it work
				var url = _videoUrl;
				// The same URL with a live player only resumes; StopPlayback and OnError null mp,
				// which forces a fresh player.
				if (url == _currentPath && mp != null) {
					mp.Start();
					return;
				}
				_currentPath = url;
				if (mp != null) {
					mp.Release();
					mp = null;
				}
				mp = new MediaPlayer();

				mp.SetOnErrorListener(this);
				mp.SetOnBufferingUpdateListener(this);
				mp.SetOnCompletionListener(this);
				mp.SetOnPreparedListener(this);
				mp.SetOnVideoSizeChangedListener(this);

				// Setting the data source and the blocking Prepare run off the calling thread, and
				// OnPrepared fires when preparation succeeds. Data source errors are swallowed and
				// Prepare errors are only logged.
				ThreadPool.QueueUserWorkItem(s=>{
					try{
						setFileUri(url);
					}catch(Exception){
					}
					try{
						mp.Prepare();
					}catch(Exception x){
						System.Console.WriteLine(x.Message);
					}
				});
			}
			catch (Exception)
			{
				if (mp != null)
				{
					mp.Stop();
					mp.Release();
				}
			}
		}

		public int VideoWidth { get; protected set; }

		public int VideoHeight { get; protected set; }

		protected override void OnMeasure (int widthMeasureSpec, int heightMeasureSpec)
		{
			base.OnMeasure (widthMeasureSpec, heightMeasureSpec);
			this.updateSurface (true);
		}

		/// <summary>
		/// Sizes the surface to the video's aspect ratio, fitting inside the view by default or
		/// covering it when AspectFill is set. For a 1080x600 view and a 1920x1080 video, fit uses
		/// 0.5556 and gives 1067x600, while fill uses 0.5625 and gives 1080x608.
		/// </summary>
		void updateSurface(bool force = false)
		{
			if (this.surface != null && (force || (VideoWidth > 0 && VideoHeight > 0)))
			{
				if (force || lastWidth != Width || lastHeight != Height) {
					lastWidth = MeasuredWidth;
					lastHeight = MeasuredHeight;
					float ratioWidth = (float)lastWidth / (float)VideoWidth;
					float ratioHeight = (float)lastHeight / (float)VideoHeight;
					int surfaceHeight = 0;
					int surfaceWidth = 0;
					if (!AspectFill) {
						float dim = ratioWidth < ratioHeight ? ratioWidth : ratioHeight;
						surfaceHeight = (int)Math.Round (VideoHeight * dim);
						surfaceWidth = (int)Math.Round (VideoWidth * dim);
					} else {
						float dim = ratioWidth > ratioHeight ? ratioWidth : ratioHeight;
						surfaceHeight = (int)Math.Round (VideoHeight * dim);
						surfaceWidth = (int)Math.Round (VideoWidth * dim);
					}
					var p = this.surface.LayoutParameters as FrameLayout.LayoutParams;
					p.Height = surfaceHeight;
					p.Width = surfaceWidth;
					this.surface.LayoutParameters = p;
				}
			}
		}
		private void setFileUri(string url){
			Android.Net.Uri parsed = Android.Net.Uri.Parse (url);
			mp.SetDataSource (Context, parsed);
		}
		#region IMediaPlayerControl implementation

		public bool CanPause ()
		{
			return true;
		}

		public bool CanSeekBackward ()
		{
			return true;
		}

		public bool CanSeekForward ()
		{
			return true;
		}

		public void Pause ()
		{
			mp.Pause ();
		}

		public void SeekTo (int pos)
		{
			if (mp!=null)
				mp.SeekTo (pos);
		}

		public int BufferPercentage { get; protected set; }

		public int CurrentPosition {
			get {
				// Without a player, position, duration and IsPlaying report 0 or false to the
				// controller.
				return mp != null ? mp.CurrentPosition : 0;
			}
		}

		public int Duration {
			get {
					return mp!=null ? mp.Duration : 0;
			}
		}

		public bool IsPlaying {
			get {
				return mp != null ? mp.IsPlaying : false;
			}
		}

		public int AudioSessionId { get { return 0; } }
		#endregion
	}
}
