/*
 * Renders a HorizontalCollectionView on Android as a scroll view that, when the element enables
 * paging, snaps to whole pages the size of the control. Touches on the inner horizontal scroll
 * view reach OnTouch. There a gesture detector turns a quick swipe into a one-page move, and
 * lifting the finger snaps to the nearest page. A cancelled touch snaps after half a second unless
 * another touch comes first. While a finger is down, ancestor scroll and list views are told not
 * to intercept, and repeated moves in the wrong direction are consumed. Flings, snaps and scroll
 * changes all update the shared page-index fields.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using EventsApp.Core;
using Xamarin.Forms;
using Android.Widget;
using Android.Util;
using FFImageLoading;
using Xamarin.Forms.Platform.Android;
using static Nostromo.CoreSet;
using static EventsApp.Core.Globals;
using static Xamarin.Forms.Application;
using static AppCore.Interfaces.IAppCoreModules;
using static AppCore.IAppCoreContextExtensions;
using static Hubs.DriversExtensions;
using Hubs;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using static Nostromo.Observables;
using AppCore;
using Nostromo;
using System.Reactive.Linq;
using EventsApp.Core.Interfaces;
using View = Android.Views.View;
using Point = Android.Graphics.Point;
using ScrollView = Android.Widget.ScrollView;
using ListView = Android.Widget.ListView;

[assembly: ExportRenderer(typeof(HorizontalCollectionView), typeof(EventsApp.Droid.HorizontalCollectionViewRenderer))]
namespace EventsApp.Droid
{
  public class HorizontalCollectionViewRenderer : ScrollViewRenderer, Android.Views.View.IOnTouchListener
  {
    /// <summary>
    /// A fling counts as a page swipe only if it travels more than this many pixels and moves
    /// faster than this many pixels per second.
    /// </summary>
    const int SWIPE_MIN_DISTANCE = 5;
    const int SWIPE_THRESHOLD_VELOCITY = 300;
    HorizontalScrollView _scrollView;
    /// <summary>
    /// Current horizontal and vertical page indexes, counted from zero.
    /// </summary>
    int _activeFeatureX;
    int _activeFeatureY;
    View _currentTouchingView;
    GestureDetector _flingGestureDetector;

    protected override void OnElementChanged(Xamarin.Forms.Platform.Android.VisualElementChangedEventArgs e)
    {
      // A null new element means the renderer is being detached, so the method returns before the
      // base call.
      if (e.NewElement == null)
      {
        return;
      }
      var cv = e.NewElement as HorizontalCollectionView;

      base.OnElementChanged(e);
      if (e.NewElement == e.OldElement)
      {
        e.NewElement.PropertyChanged -= this.ElementPropertyChanged;
      }
      if (e.NewElement != e.OldElement)
      {
        e.NewElement.PropertyChanged += this.ElementPropertyChanged;
      }
    }

    /// <summary>
    /// Copies whether a finger is down onto the Forms element. On each change it tells every
    /// ScrollView or ListView ancestor to stop or resume intercepting touches, so an enclosing list
    /// cannot take over a swipe in progress.
    /// </summary>
    public Boolean TouchDetected
    {
      get { return touchDetected; }
      private set
      {
        if (touchDetected != value)
        {
          touchDetected = value;
          (Element as HorizontalCollectionView).TouchDetected = value;
          requestDisallowParentInterceptTouchEvent(this, touchDetected);
        }
      }
    }
    /// <summary>
    /// pending marks a delayed snap from launchPendingFinalizePageScroll. Any touch clears it,
    /// which cancels that snap.
    /// </summary>
    Boolean touchDetected, pending;
    /// <summary>
    /// The last Down or move position, used as the fling's start point when the gesture detector
    /// supplies none.
    /// </summary>
    WrapEvent _lastVTouchMotionEvent;

		private void ElementPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// The inner horizontal scroll view is read by reflection from ScrollViewRenderer's
			// private _hScrollView field, so this depends on that field's name.
			if (e.PropertyName == "Renderer")
			{
        // The old scroll view is unhooked first, so a repeated Renderer change does not leave two
        // ScrollChange handlers attached.
        if (_scrollView != null)
          _scrollView.ScrollChange -= _scrollView_ScrollChange;
        _scrollView = (HorizontalScrollView)typeof(ScrollViewRenderer).GetField("_hScrollView", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);
				_scrollView.SetOnTouchListener(this);
        _scrollView.HorizontalScrollBarEnabled = false;
				_scrollView.ScrollChange += _scrollView_ScrollChange;
			}
		}

    public HorizontalCollectionViewRenderer(Android.Content.Context context) : base(context)
    {
      _flingGestureDetector = new GestureDetector(context, new FlingGestureDetector() { CVR = this });
    }

    public double MeasuredDensityWidth
    {
      get { return (this.MeasuredWidth / Measures.Density); }
    }

    public double MeasuredDensityHeight
    {
      get { return (this.MeasuredHeight / Measures.Density); }
    }

    const Int32 THREESHOLD = 0;
    Int32 _errorCount;
    const Int32 ERROR_THREESHOLD = 2;

    /// <summary>
    /// Debounces a snap. The snap runs on the UI thread 500 ms later, and only if no touch has
    /// cleared pending in the meantime. A second call while a snap is pending schedules nothing.
    /// </summary>
    void launchPendingFinalizePageScroll()
    {
      if (!pending)
      {
        pending = true;
        Task.Delay(TimeSpan.FromMilliseconds(500)).ContinueWith(t =>
        {
          (Context as Android.App.Activity).RunOnUiThread(() =>
          {
            if (pending)
            {
              pending = false;
              finalizePagedScroll();
            }
          });
        });
      }
    }

    /// <summary>
    /// Clears the touch state and then, with paging on, scrolls smoothly to the nearest page
    /// boundary. For example, with a width of 1000 px, ScrollX 1400 gives page (1400 + 500) / 1000
    /// = 1 and offset 1000, while ScrollX 1600 gives page 2. A given x replaces the horizontal
    /// target and sets the page to x / width. The vertical target is always the page nearest the
    /// current ScrollY.
    /// </summary>
    void finalizePagedScroll(Int32 x = Int32.MinValue)
    {
      _lastVTouchMotionEvent = null;
      TouchDetected = false;
      if ((Element as HorizontalCollectionView).PagingEnabled)
      {
        Log.Debug(nameof(HorizontalCollectionViewRenderer), nameof(finalizePagedScroll));
        Point p = new Point(_scrollView.ScrollX, _scrollView.ScrollY);
        Int32 scrollX = p.X;
        Int32 measuredWidth = this.MeasuredWidth;
        _activeFeatureX = (scrollX + (measuredWidth / 2)) / measuredWidth;

        int goToScrollOffset = _activeFeatureX * measuredWidth;
        if (x > Int32.MinValue)
        {
          goToScrollOffset = x;
          _activeFeatureX = x / measuredWidth;
        }

        Int32 scrollY = p.Y;
        Int32 measuredHeight = this.MeasuredHeight;
        _activeFeatureY = (scrollY + (measuredHeight / 2)) / measuredHeight;
        int vScrollOffset = _activeFeatureY * measuredHeight;
        _scrollView.SmoothScrollTo(goToScrollOffset, vScrollOffset);
      }
    }

    public int HPagesCount
    {
      get
      {
        // The page count is the content width divided by the view width, rounded, then raised by
        // one if it falls short. For example, 950 / 300 rounds to 3, and 3 × 300 < 950 gives 4,
        // while 900 / 300 stays 3.
        var pages = (Int32)Math.Round((Element as HorizontalCollectionView).ContentSize.Width / MeasuredDensityWidth);
        if (pages * MeasuredDensityWidth < (Int32)(Element as HorizontalCollectionView).ContentSize.Width) { ++pages; }
        return pages;
      }
    }
    public int VPagesCount
    {
      get
      {
        var pages = (Int32)Math.Round((Element as HorizontalCollectionView).ContentSize.Height / MeasuredDensityHeight);
        if (pages * MeasuredDensityHeight < (Int32)(Element as HorizontalCollectionView).ContentSize.Height) { ++pages; }
        return pages;
      }
    }

    /// <summary>
    /// Called from the gesture detector's fling callback. A leftward swipe moves one page forward,
    /// clamped to the last page, and a rightward swipe moves one page back, clamped to page 0.
    /// Returns true after scrolling. Returns false when paging is off, the swipe was too short or
    /// too slow, or an exception was logged.
    /// </summary>
    public bool ScrollViewOnFling(MotionEvent me1, MotionEvent me2, float velocityX, float velocityY)
    {
      if ((Element as HorizontalCollectionView).PagingEnabled)
      {
        try
        {
          Point sp = new Point(_scrollView.ScrollX, _scrollView.ScrollY);
          var scrollX = sp.X;
          var scrollY = sp.Y;

          var velocityMoved = false;
          var HPagesCount = this.HPagesCount;
          var VPagesCount = this.VPagesCount;

          // The detector can pass a null first event. In that case the position cached in
          // OnInterceptTouchEvent or OnTouchEvent is used instead.
          var motionEvent1 = me1 != null ? new WrapEvent(me1) : _lastVTouchMotionEvent;
          var motionEvent2 = new WrapEvent(me2);

          if (motionEvent1 != null)
          {
            if (((motionEvent1.GetX()) - (motionEvent2.GetX())) > SWIPE_MIN_DISTANCE && Math.Abs(velocityX) > SWIPE_THRESHOLD_VELOCITY)
            {
              // Forward takes the page under the left edge plus one. With a width of 1000 and
              // ScrollX 1300, page 1 becomes page 2 and the target is about 2000 px.
              _activeFeatureX = _scrollView.ScrollX / this.MeasuredWidth;
              var mdWidth = MeasuredDensityWidth;
              _activeFeatureX = _activeFeatureX < HPagesCount - 1 ? _activeFeatureX + 1 : HPagesCount - 1;
              scrollX = (Int32)Math.Round((_activeFeatureX * mdWidth) * Measures.Density);
              velocityMoved = true;
            }
            else if ((motionEvent2.GetX() - motionEvent1.GetX()) > SWIPE_MIN_DISTANCE && Math.Abs(velocityX) > SWIPE_THRESHOLD_VELOCITY)
            {
              // Back takes the page under the right edge minus one. With a width of 1000 and
              // ScrollX 700, (700 + 1000) / 1000 = 1 becomes page 0, with target 0.
              _activeFeatureX = (_scrollView.ScrollX + this.MeasuredWidth) / this.MeasuredWidth;
              var mdWidth = MeasuredDensityWidth;
              _activeFeatureX = _activeFeatureX > 0 ? _activeFeatureX - 1 : 0;
              scrollX = (Int32)Math.Round((_activeFeatureX * mdWidth) * Measures.Density);
              velocityMoved = true;
            }

            if (((motionEvent1.GetY()) - (motionEvent2.GetY())) > SWIPE_MIN_DISTANCE && Math.Abs(velocityY) > SWIPE_THRESHOLD_VELOCITY)
            {
              var mdHeight = MeasuredDensityHeight;
              _activeFeatureY = _activeFeatureY < VPagesCount - 1 ? _activeFeatureY + 1 : VPagesCount - 1;
              scrollY = (Int32)Math.Round((_activeFeatureY * mdHeight) * Measures.Density);
              velocityMoved = true;
            }
            else if ((motionEvent2.GetY() - motionEvent1.GetY()) > SWIPE_MIN_DISTANCE && Math.Abs(velocityY) > SWIPE_THRESHOLD_VELOCITY)
            {
              var mdHeight = MeasuredDensityHeight;
              _activeFeatureY = _activeFeatureY > 0 ? _activeFeatureY - 1 : 0;
              scrollY = (Int32)Math.Round((_activeFeatureY * mdHeight) * Measures.Density);
              velocityMoved = true;
            }
          }

          if (velocityMoved)
          {
            // Only the horizontal target is passed on. finalizePagedScroll works out the vertical
            // offset itself.
            finalizePagedScroll(scrollX);
            return true;
          }
        }
        catch (Exception swallow)
        {
          Console.WriteLine("Fling, There was an error processing the Fling event:" + swallow.Message);
        }
      }

      return false;
    }

    void _scrollView_ScrollChange(object sender, ScrollChangeEventArgs e)
    {
      // Tracks the page nearest the new scroll position by rounding ScrollX over the width, and
      // ignores results past HPagesCount.
      int init_s = (Int32)((e.ScrollX + this.MeasuredWidth * .5f) / this.MeasuredWidth);
      if (_activeFeatureX != init_s && init_s <= HPagesCount)
      {
        _activeFeatureX = init_s;
      }
    }

    bool canMoveHorizontal
    {
      get
      {
        return (Element as HorizontalCollectionView).ContentSize.Width > this.MeasuredWidth;
      }
    }

    bool canMoveVertical
    {
      get
      {
        return false;
      }
    }


    /// <summary>
    /// Returns true for a move with history whose larger travel, measured from the oldest
    /// historical sample, lies on an axis the view cannot scroll. canMoveVertical is always false,
    /// so any mostly vertical move counts. A mostly horizontal move counts only when the content is
    /// no wider than the view. Equal travel on both axes never counts.
    /// </summary>
    public bool ShouldSkipDueToDirection(MotionEvent ev)
    {
      if (ev.HistorySize > 0 && ev.Action == MotionEventActions.Move)
      {
        if (!canMoveVertical || !canMoveHorizontal)
        {
          var ccc = Math.Abs(Math.Abs(ev.GetX() - ev.GetHistoricalX(0)) - Math.Abs(ev.GetY() - ev.GetHistoricalY(0)));

          if (ccc > 0)
          {
            if (!canMoveHorizontal && Math.Abs(ev.GetX() - ev.GetHistoricalX(0)) > Math.Abs(ev.GetY() - ev.GetHistoricalY(0)))
            {
              return true;
            }
            else if (!canMoveVertical && Math.Abs(ev.GetX() - ev.GetHistoricalX(0)) < Math.Abs(ev.GetY() - ev.GetHistoricalY(0)))
            {
              return true;
            }
          }
        }
      }

      return false;
    }

    bool HasNestedScroll(ViewGroup target)
    {
      return Enumerable.Range(0, this.ChildCount).Select(i => target.GetChildAt(i)).Any(child =>
      {
        if (child is HorizontalCollectionViewRenderer) { return true; }
        else if (child is ViewGroup && HasNestedScroll(child as ViewGroup)) { return true; }
        return false;
      });
    }

    public bool OnTouch(View v, MotionEvent e)
    {
      return onInternalScrollViewTouch(v, e);
    }

    /// <summary>
    /// Shared by the scroll view's touch listener and the Down path of OnInterceptTouchEvent.
    /// skipTouchDetect leaves TouchDetected unchanged for the Down path.
    /// </summary>
    bool onInternalScrollViewTouch(View v, MotionEvent e, bool skipTouchDetect = false)
    {
      if (!skipTouchDetect)
      {
        var dd = e.Action != MotionEventActions.Up && e.Action != MotionEventActions.Cancel;
        if (dd != TouchDetected) { TouchDetected = dd; Log.Debug("HorizontalCollectionView", "TouchDetected changed to: {1} on ({0})", e, dd); }
      }
      pending = false;
      if (e.Action != MotionEventActions.Move)
      {
        Log.Debug(nameof(HorizontalCollectionView), "OnTouch({0})", e);
      }

      if ((Element as HorizontalCollectionView).PagingEnabled)
      {
        View tempCurrentTouchingView = _currentTouchingView;
        _currentTouchingView = v;
        var isCancel = false;
        // Cancel is shown to the gesture detector as Up, so the gesture ends and a fling can still
        // be reported. It is restored for the checks below.
        if (e.Action == MotionEventActions.Cancel)
        {
          isCancel = true;
          e.Action = MotionEventActions.Up;
        }

        bool startFlingGesture = _flingGestureDetector.OnTouchEvent(e);
        // When the detector handles the event, the rest is skipped. That includes every Down,
        // since OnDown returns true, and every accepted fling.
        if (startFlingGesture)
        {
          return true;
        }

        if (isCancel)
        {
          e.Action = MotionEventActions.Cancel;
        }


        if (e.Action == MotionEventActions.Cancel)
        {
          //Called when in page-sliding move is required because touch on parent list has been cancelled by Xamarin Framework (due to ChildControls events trigerring the cancel methodolody)
          launchPendingFinalizePageScroll();
        }

        if (e.Action == MotionEventActions.Up)
        {
          finalizePagedScroll(); //Called on touch end
          return true;
        }
      }

      return false;
    }

		/// <summary>
		/// Sees each Down before the children do. It caches the Down as a fling start and feeds it
		/// to the paging logic without changing TouchDetected, then returns false so the children
		/// still receive the touch.
		/// </summary>
		public override Boolean OnInterceptTouchEvent(MotionEvent ev)
		{
			if (ev.Action == MotionEventActions.Down)
			{
        _lastVTouchMotionEvent = new WrapEvent(ev);
        onInternalScrollViewTouch(_scrollView, ev, true);
			}
			return false;
		}

    public override bool OnTouchEvent(MotionEvent e)
    {
      if (e.Action != MotionEventActions.Up)
      {
        _lastVTouchMotionEvent = new WrapEvent(e);
      }

      TouchDetected = e.Action != MotionEventActions.Up && e.Action != MotionEventActions.Cancel;

      // After repeated moves in a direction this view cannot scroll, the event is consumed without
      // scrolling and a delayed snap is queued.
      if (shouldSkipTouchDueToErrorDirection(e))
      {
        launchPendingFinalizePageScroll();
        return true;
      }

      return base.OnTouchEvent(e);
    }


		/// <summary>
		/// Counts moves that ShouldSkipDueToDirection flags, lowers the count by one on other
		/// moves, and resets it on Down, Up and Cancel. The count must exceed 2, so the third
		/// flagged move in a row returns true and resets the count. An unflagged move in between
		/// delays it.
		/// </summary>
		bool shouldSkipTouchDueToErrorDirection(MotionEvent e)
		{
			if (e.Action == MotionEventActions.Down)
			{
				_errorCount = 0;
			}
      else if (e.Action == MotionEventActions.Up || e.Action == MotionEventActions.Cancel)
      {
        _errorCount = 0;
      }
			else if (e.Action == MotionEventActions.Move)
			{
				if (ShouldSkipDueToDirection(e))
				{
					_errorCount++;
					if (_errorCount > ERROR_THREESHOLD)
					{
						_errorCount = 0;
						return true;
					}
				}
				else
				{
					_errorCount = Math.Max(0, _errorCount - 1);
				}
			}
			return false;
		}


    /// <summary>
    /// materialize a cached version of MotionEvent, due to Android's recycling of MotionEvents 
    /// and the asynchronously query, we couldn't trust the container MotionEvent.ScrollX length
    /// </summary>
    private class WrapEvent
    {
      private float x, y;
      private MotionEventActions action;

      public WrapEvent(MotionEvent ev)
      {
        x = ev.GetX();
        y = ev.GetY();
        action = ev.Action;
      }

      public float GetX()
      {
        return this.x;
      }

      public float GetY()
      {
        return this.y;
      }

      public MotionEventActions Action
      {
        get
        {
          return action;
        }
      }
    }

    /// <summary>
    /// Climbs the parent chain while each parent is a View, and passes the flag only to ScrollView
    /// and ListView ancestors.
    /// </summary>
    void requestDisallowParentInterceptTouchEvent(View __v, Boolean __disallowIntercept)
		{
			while (__v.Parent != null && __v.Parent is View)
			{
        if (__v.Parent is ScrollView || __v.Parent is ListView) {
          __v.Parent.RequestDisallowInterceptTouchEvent(__disallowIntercept);
        }
				__v = (View)__v.Parent;
			}
		}

    private class FlingGestureDetector : GestureDetector.SimpleOnGestureListener
    {
      /// <summary>
      /// Holds the renderer through a weak reference, so the listener does not keep it alive. Once
      /// the renderer is collected, OnFling returns false.
      /// </summary>
      WeakReference _cvrRef;
      public HorizontalCollectionViewRenderer CVR 
      {
        get { 
          return _cvrRef.Target as HorizontalCollectionViewRenderer;
        }
        set { 
          _cvrRef = new WeakReference(value);
        }
      }

      public override bool OnDown(MotionEvent e)
      {
        // Returning true makes the detector report each Down as handled, which ends
        // onInternalScrollViewTouch's work for that event.
        return true;
      }

      public override bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY)
      {
        return CVR?.ScrollViewOnFling(e1, e2, velocityX, velocityY) ?? false;
      }

      public override bool OnSingleTapUp(MotionEvent e)
      {
        return base.OnSingleTapUp(e);
      }
    }


  }
}
