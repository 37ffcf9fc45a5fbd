/*
 * Shows a view model's buttons in a horizontally scrolling collection view that advances on a
 * timer and, when paging is on, loops back to the start. The constructor sets up reactive
 * subscriptions. The view model's style and items-per-page choose the layout handler. Each new
 * data source is rebuilt with padding, copies of the first page and one indicator frame per page.
 * Throttled scroll offsets keep CurrentPage in step. A timer calls Animate to scroll one page or
 * one slot, and VerifyLastPage jumps back to offset zero once the viewport reaches the content
 * end, so the copied first page hides the jump.
 */
using System.Runtime.CompilerServices;
using AppCore.Logging;
using System.Diagnostics;
using CarouselView.FormsPlugin.Abstractions;
using EventsApp.Core;
using EventsApp.Core.Interfaces;
using EventsApp.ViewModels;
using Nostromo;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using Xam.Reactive.Bindings;
using Xam.Reactive.Concurrency;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Point = Xamarin.Forms.Point;

namespace EventsApp
{
    [ViewFor(typeof(MultiButtonCellViewModel))]
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MultiButtonCellView : BaseViewCell
	{
		/// <summary>
		/// Two-way bindable page index; each indicator frame's DataTrigger binds to it to pick its
		/// highlight colour.
		/// </summary>
		public static readonly BindableProperty CurrentPageProperty = BindableProperty.Create(nameof(CurrentPage), typeof(int), typeof(MultiButtonCellView), 0, BindingMode.TwoWay);

		private static ILog _logger = LogProvider.For<MultiButtonCellView>();

        public EventsApp.Core.MultiButtonCellViewModel MultiButtonVM { get => ViewModel as EventsApp.Core.MultiButtonCellViewModel; }
        private int _pages;

        public int CurrentPage{
			get { return (int)GetValue(CurrentPageProperty); }
			set { SetValue(CurrentPageProperty, value); }
		}

		/// <summary>
		/// When set to true, the combined condition in the constructor turns false and the
		/// auto-scroll timer is dropped.
		/// </summary>
		bool stopAnimation;
		public bool StopAnimation
		{
			get { return stopAnimation; }
			set
			{
				stopAnimation = value;
				OnPropertyChanged();
			}
		}

        /// <summary>
        /// Set from OnParentSet, so the auto-scroll timer runs only while the cell is attached.
        /// </summary>
        private bool hasParent;
        public bool HasParent {
            get { return hasParent; }
            set
            {
                hasParent = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Guard for VerifyLastPage: 0 means no reset is pending, 1 means a jump back to the start
        /// is scheduled.
        /// </summary>
        private int oldPage = 0;
        private int requestRepos = 0;

        private static int s_refcount = 0;
        /// <summary>
        /// Each instance takes the next value of the static counter, giving log lines a per-cell
        /// number.
        /// </summary>
        private int _refCount = s_refcount++;

        /// <summary>
        /// Calls to this method are removed from non-DEBUG builds, so its arguments are not
        /// evaluated there.
        /// </summary>
        [Conditional("DEBUG")]
        void debug(string s, params object[] args) {
            _logger.Debug($"[{_refCount}]: " + string.Format(s, args));
        }

		public MultiButtonCellView ()
		{
			InitializeComponent ();
			StopAnimation = false;

            this.WhenAnyValue(v => v.MultiButtonVM.Style, v => v.MultiButtonVM.ItemPerPage, (s, ip) => {
                return CreateLayoutHandler(s, ip);
            }).Subscribe(c => {
                collectionView.LayoutHandler = c;

            });

            // Auto-scroll is allowed only for a positive TimeScroll interval while StopAnimation
            // is false.
            var paginationEnabled = Observable.CombineLatest(
                this.WhenAnyValue(v => v.MultiButtonVM.TimeScroll),
                this.WhenAnyValue(v => v.StopAnimation),
                (ts, sa) => ts > 0 && !sa
            );
            // True once the collection view has a positive width and the cell has a parent;
            // DistinctUntilChanged passes on only real changes.
            var pageIndex = collectionView.WhenAny(v => v.Width, x => x.Value > 0).CombineLatest(this.WhenAnyValue(x => x.HasParent), (arg1, arg2) => arg1 && arg2).
                                        DistinctUntilChanged() as IObservable<bool>;
            var userStart = this.WhenAnyValue(x => x.collectionView.TouchDetected);

            // The timer runs while there is a view model, scrolling is allowed, the view is
            // measured and attached, and no touch is detected. Each switch to true starts a fresh
            // periodic timer using the current TimeScroll. A switch to false replaces it with
            // Never, and Switch disposes the old timer, so touching the view pauses scrolling.
            Observable
                .CombineLatest(this.WhenAnyValue(x => x.MultiButtonVM),
                                paginationEnabled,
                                pageIndex,
                                userStart,
                                (vm, a, v, us) => vm != null && a && v && !us)
                .DistinctUntilChanged()
                .Select(v => v ? Observable.Timer(TimeSpan.FromMilliseconds(MultiButtonVM.TimeScroll), TimeSpan.FromMilliseconds(MultiButtonVM.TimeScroll))
                                              .ObserveOn(XamarinDispatcherScheduler.Current) : Observable.Never<long>())
                .Switch()
                .Subscribe(_ =>
                {
                    if (collectionView.DataSource != null)
                    {
                        Animate(MultiButtonVM.PagingEnabled);
                    }
                });

            collectionView.RegisterViewTypeForItemType<CellMultiButton, MultiButtonModel>();

            this.WhenAnyValue(v => v.MultiButtonVM.PagingEnabled).Subscribe(
                x => collectionView.PagingEnabled = x
            );
            // Data source changes are handled on the UI thread because the handler rebuilds the
            // indicator frames.
            this.WhenAnyValue(v => v.MultiButtonVM.DataSource).ObserveOn(XamarinDispatcherScheduler.Current).Subscribe(
                x => SetDataSourceForPagingEnabled(x)
            );
            
            // Offset changes are throttled to one value per 100 ms of quiet, so paging is
            // recalculated after scrolling settles rather than on every frame.
            collectionView.WhenAny(c => c.OffsetX, c => c.Value).
            Throttle(TimeSpan.FromMilliseconds(100))
            .ObserveOn(XamarinDispatcherScheduler.Current)
            .Subscribe(x =>
            {
                updatePaging(x);
            });

		}
        /// <summary>
        /// Rounds the offset to the nearest page. Example: width 300 and offset 420 give (420 +
        /// 150) / 300 = 1.9, which truncates to page 1. The modulo maps the appended copy of the
        /// first page back to page 0.
        /// </summary>
        private void updatePaging(double scrollX)
        {
            if(MultiButtonVM?.PagingEnabled ?? false)
            {
                scrollX = Math.Max(0, scrollX);
                if (collectionView.Width > 0)
                {
                    var pageWidth = collectionView.Width;
                    double index = scrollX + pageWidth * 0.5;
                    int v = (int)(index / pageWidth);
                    if (v != CurrentPage && v >= 0 && v < collectionView.DataSource.Count())
                    {
                        v = v % _pages;
                        CurrentPage = v;
                    }
                    VerifyLastPage();
                }
            }
        }

        /// <summary>
        /// "square" gets the non-paged layout; the button styles and any other value get the paged
        /// layout.
        /// </summary>
        private ICollectionViewLayoutHandler CreateLayoutHandler(string style, int itemsPerPage)
        {
            switch (style)
            {
                case "1button":
                case "2button":
                case "3button":
                    return new MultiButtonCollectionViewLayout(itemsPerPage);
                case "square":
                    return new NotPagedMultiButtonCollectionViewLayout(itemsPerPage);
                default:
                    return new MultiButtonCollectionViewLayout(itemsPerPage);
            }
        }
        protected override void OnParentSet()
        {
            HasParent = Parent != null;
            base.OnParentSet();
        }

        /// <summary>
        /// For 5 items with 2 per page, _pages starts at (5 - 1) / 2 = 2. With paging on, one blank
        /// model fills the last page (6 items) and copies of the first 2 items are appended (8
        /// items). _pages then becomes 7 / 2 = 3, so three frames are built for pages 0 to 2.
        /// </summary>
        private void SetDataSourceForPagingEnabled(IEnumerable<MultiButtonModel> dataSource)
        {
            var result = dataSource.ToList();
            pallini.Children.Clear();
            _pages = 0;
            if (result.Count > 0)
                _pages = (result.Count() - 1) / MultiButtonVM.ItemPerPage;
            if (MultiButtonVM.PagingEnabled && ((double)MultiButtonVM.DataSource.Count() / MultiButtonVM.ItemPerPage) > 1)
            {
                // Blank models fill the last real page so the appended copies start exactly on a
                // page boundary.
                if (MultiButtonVM.DataSource.Count() > MultiButtonVM.ItemPerPage && MultiButtonVM.DataSource.Count() % MultiButtonVM.ItemPerPage != 0)
                {
                    var mod = MultiButtonVM.DataSource.Count() % MultiButtonVM.ItemPerPage;
                    for (var i = 0; i < MultiButtonVM.ItemPerPage - mod; i++)
                    {
                        result.Add(new MultiButtonModel { ImageSource = "", TapCommand = null, Title = "" });
                    }
                }
                // The copies of the first page let scrolling past the last page show page 0 before
                // VerifyLastPage jumps back to offset zero.
                result.AddRange(dataSource.Take(MultiButtonVM.ItemPerPage).Select(item => new MultiButtonModel
                {
                    ImageSource = item.ImageSource,
                    TapCommand = item.TapCommand,
                    Title = item.Title,
                    FontName = item.FontName,
                    FontSize = item.FontSize,
                    BackgroundColor = item.BackgroundColor,
                    HAlignment = item.HAlignment,
                    ShowOverlay = item.ShowOverlay,
                    TextColor = item.TextColor,
                    VAlignment = item.VAlignment
                }));

                // The count after padding and copying is the number of real pages, so it is used
                // both as the modulo in updatePaging and as the number of frames.
                int count = _pages = (result.Count() - 1) / MultiButtonVM.ItemPerPage;
                var colorModule = App.MainContext.ResolveModule(typeof(IColorModule)) as IColorModule;
                for (var i = 0; i < count; i++)
                    {
                        var frame = new Frame
                        {
                            HeightRequest = 10,
                            WidthRequest = 10,
                            CornerRadius = 5,
                            Padding = 0,
                            HasShadow = false,
                            BackgroundColor = colorModule.GetColor(ColorTheme.SecondaryColor),
                            BindingContext = this,
                            HorizontalOptions = LayoutOptions.Center,
                            VerticalOptions = LayoutOptions.Center,
                        };
                        // Frame i switches to the primary colour while CurrentPage equals i and
                        // otherwise keeps the secondary colour.
                        var trigger = new DataTrigger(typeof(Frame))
                        {
                            Binding = new Binding(nameof(MultiButtonCellView.CurrentPage)),
                            BindingContext = this,
                            Value = i
                        };
                        trigger.Setters.Add(new Setter
                        {
                            Property = Frame.BackgroundColorProperty,
                            Value = colorModule.GetColor(ColorTheme.PrimaryColor)
                        });
                        frame.Triggers.Add(trigger);
                        pallini.Children.Add(frame);
                    }
            }
            collectionView.DataSource = result;
        }
		/// <summary>
		/// The cell can receive a new binding context, so the page, the stop flag and the scroll
		/// position are reset. Raising MultiButtonVM makes the WhenAnyValue chains read the new
		/// view model.
		/// </summary>
		protected override void OnBindingContextChanged ()
		{
			base.OnBindingContextChanged ();
            OnPropertyChanged(nameof(MultiButtonVM));
            CurrentPage = 0;
            StopAnimation = false;
            Device.BeginInvokeOnMainThread(() => {
                collectionView.ScrollToAsync(0,0,false);
            });
            if (MultiButtonVM != null)
                collectionView.HeightRequest = MultiButtonVM.CellHeight;
		}

        /// <summary>
        /// Does nothing with at most one item, or when the item count equals ItemPerPage.
        /// </summary>
        private void Animate(bool paginated = true)
        {  
            if(collectionView.DataSource != null && collectionView.DataSource.Count() > 1 && collectionView.DataSource.Count() != MultiButtonVM.ItemPerPage)
            {
                var width = collectionView.Width;
                var widthSlot = collectionView.Width / MultiButtonVM.ItemPerPage;
                
                if (paginated)
                {
                    // From the last real page this scrolls onto the copied first page;
                    // updatePaging then reports page 0 and VerifyLastPage resets the offset.
                    var nextSlotOffsetX = width * (CurrentPage +1);
                    collectionView.ScrollToAsync(nextSlotOffsetX, 0, true);
                    oldPage = CurrentPage;
                }
                else
                {
                    // Advances by one slot. Example: width 300, 3 per page, slot 100, ScrollX 200:
                    // the next offset is 300 and ittemCount = 3 + 3 = 6. With 5 items that exceeds
                    // the count, so scrolling stops.
                    var nextViewPortOffsetX = collectionView.ScrollX + widthSlot;
                    var ittemCount = (int)(nextViewPortOffsetX / widthSlot) + (int)(width / widthSlot);
                    if (ittemCount > collectionView.DataSource.Count())
                    {
                        StopAnimation = true;
                        return;
                    }
                    collectionView.ScrollToAsync(nextViewPortOffsetX, 0, true);
                }
            }
        }
        private void VerifyLastPage()
        {
            // The 5-unit margin lets the check fire even if the scroll stops just short of the
            // exact content width.
            var currentViewPortOffsetX = collectionView.ScrollX + collectionView.Width;
            var contentSizeOffsetX = collectionView.GetContentSize.Width - 5;
            if (currentViewPortOffsetX >= contentSizeOffsetX)
            {
                // Only the caller that changes the flag from 0 to 1 schedules a reset, so repeated
                // offset updates near the end queue just one.
                if (0 == Interlocked.CompareExchange(ref requestRepos, 1, 0))
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await Task.Delay(50);
                        await collectionView.ScrollToAsync(0, 0, false);
                        collectionView.UpdateViewport(new Point(0,0), new Size(collectionView.Width, collectionView.Height));
                        // The flag is cleared after a pause so that offset updates caused by the
                        // jump itself don't schedule another reset.
                        await Task.Delay(200);
                        Interlocked.Exchange(ref requestRepos, 0);
                    });
                }
            }
        }

	}

}
