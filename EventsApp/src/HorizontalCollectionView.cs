/*
 * Shows a data source as a horizontally scrolling row of views, creating views only for items near
 * the visible area and recycling the rest. An ICollectionViewLayoutHandler sizes the content and
 * gives each item a rectangle, which is stored by item hash code. Each size change, data source
 * change or scroll runs a viewport pass. That pass asks the handler which areas to keep populated,
 * binds and places a view for every item whose rectangle meets them, and returns views of items
 * that left those areas to a pool keyed by view type. Views appear only when a layout handler, a
 * data source and a view type registered for each item type (or for a base type) are all present.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reflection;
using Xamarin.Forms;

namespace EventsApp
{

    public class HorizontalCollectionView : ScrollView
    {
        /// <summary>
        /// Takes every view this control has created out of the container but leaves item links and
        /// pools as they are. A later viewport pass adds back any view it still uses, because
        /// attachChildView adds any view that has no parent.
        /// </summary>
        public void DetachAllViews()
        {
            foreach (var child in _contextViewPool)
            {
                detachView(child);
            }
        }

        /// <summary>
        /// Starts at DateTime.MinValue, so before the first Reload no stored update time is older
        /// than it, and views are bound only when newly assigned to an item.
        /// </summary>
        protected DateTime lastReload { get; set; } = DateTime.MinValue;

        /// <summary>
        /// Maps an item type to the factory for its view; getCellTypeFactoryForItemType also stores
        /// here, under the derived type, factories it found on a base type.
        /// </summary>
        private Dictionary<Type, TypeFactory> _viewTypesFactoryDefinitions = new Dictionary<Type, TypeFactory>();
        /// <summary>
        /// Maps an item hash code to the rectangle the layout handler gave it, so items with equal
        /// hash codes share one entry. Layout only overwrites entries and invalidateLayout clears
        /// them; stale entries produce no views, because getPersistentItems only looks up items
        /// still in DataSource.
        /// </summary>
        protected readonly SortedDictionary<int, Rectangle> rectLookup = new SortedDictionary<int, Rectangle>();
        /// <summary>
        /// Maps an item hash code to the view showing it, paired with the next map from view hash
        /// code back to item hash code. Both maps are updated together so that either side can drop
        /// its link. Links survive recycling, which lets an item that scrolls back get its old view
        /// if that view has not been reused.
        /// </summary>
        private SortedDictionary<int, View> contextViewLink = new SortedDictionary<int, View>();
        private SortedDictionary<int, int> contextViewReversedLink = new SortedDictionary<int, int>();

        /// <summary>
        /// Holds every view created by createViewFor, attached or not; DetachAllViews and Children
        /// work on this set.
        /// </summary>
        private HashSet<View> _contextViewPool = new HashSet<View>();

        /// <summary>
        /// Maps a view hash code to the last time a viewport pass placed that view; it is compared
        /// against lastReload to decide whether to rebind.
        /// </summary>
        private Dictionary<int, DateTime> viewUpdates = new Dictionary<int, DateTime>();

        ICollectionViewLayoutHandler _layoutHandler;
        public ICollectionViewLayoutHandler LayoutHandler
        {
            get { return _layoutHandler; }
            set
            {
                _layoutHandler = value;
            }
        }

        /// <summary>
        /// A null new value leaves the field null, so layout falls back to the control's own size
        /// and the viewport pass does nothing.
        /// </summary>
        public static readonly BindableProperty DataSourceProperty = BindableProperty.Create("DataSource", typeof(IEnumerable<Object>), typeof(HorizontalCollectionView), null, BindingMode.OneWay, propertyChanged: (b, o, n) => { var v = (HorizontalCollectionView)b; v.dataSource = (IEnumerable)n; v.UpdateLayoutAndViewPort(); });

        public static readonly BindableProperty PagingEnabledProperty = BindableProperty.Create("PagingEnabled", typeof(bool), typeof(HorizontalCollectionView), false, BindingMode.OneWay);

        public static readonly BindableProperty TouchDetectedProperty = BindableProperty.Create("TouchDetected", typeof(bool), typeof(HorizontalCollectionView), false, BindingMode.TwoWay);

        private AbsoluteLayout _container { get; set; }

        public IEnumerable<Object> DataSource
        {
            get { return (IEnumerable<Object>)GetValue(DataSourceProperty); }
            // The property's changed callback stores the value in the plain field, which layout and
            // viewport code read, and lays the views out again.
            set { SetValue(DataSourceProperty, value); }
        }

        public bool PagingEnabled
        {
            get { return (bool)GetValue(PagingEnabledProperty); }
            set { SetValue(PagingEnabledProperty, value); }
        }

        public bool TouchDetected
        {
            get { return (bool)GetValue(TouchDetectedProperty); }
            set { SetValue(TouchDetectedProperty, value); }
        }

        IEnumerable dataSource { get; set; }

        private Size _lastMeasuredSize;

        /// <summary>
        /// The AbsoluteLayout content holds the item views at absolute rectangles, and its
        /// requested size is set to the content size the layout handler computes, which gives the
        /// scroll range.
        /// </summary>
        public HorizontalCollectionView()
        {
            _container = new AbsoluteLayout();
            Orientation = ScrollOrientation.Horizontal;
            Content = _container;
            HorizontalScrollBarVisibility = ScrollBarVisibility.Never;
            this.SizeChanged += Handle_SizeChanged;
            this.Scrolled += Handle_Scrolled;
        }

        public void DirtyReload()
        {
            Reload(true);
        }

        public virtual void Reload(bool dirty = false)
        {
            lastReload = DateTime.Now;
            // Clears the rectangles and the measured size, then measures again; views are rebound on
            // their next viewport pass, because their last update time is now older than lastReload.
            invalidateLayout();
            SetMeasuredSize();
            // Stays true until a subclass calls notifyReloaded.
            reloading = true;
        }

        /// <summary>
        /// Hook for subclasses; the base class returns false.
        /// </summary>
        protected virtual bool needsLayoutRecalculation()
        {
            return false;
        }

        protected void notifyReloaded()
        {
            if (reloading == true)
            {
                reloading = false;
            }
        }

        protected virtual void invalidateLayout()
        {
            _lastMeasuredSize = Size.Zero;
            rectLookup.Clear();
        }

        bool reloading = false;

        /// <summary>
        /// Throws if viewType is not a View, and TypeFactory.FromType throws if viewType has no
        /// parameterless constructor. Registering the same item type again replaces its factory.
        /// </summary>
        public void RegisterViewTypeForItemType(Type viewType, Type itemType)
        {
            Type baseViewType = typeof(View);
            TypeInfo baseViewTypeInfo = baseViewType.GetTypeInfo();
            if (!baseViewTypeInfo.IsAssignableFrom(viewType.GetTypeInfo()))
            {
                throw new Exception($"viewType deve ereditare da {baseViewType}");
            }
            _viewTypesFactoryDefinitions[itemType] = TypeFactory.FromType(viewType);
        }

        /// <summary>
        /// Recomputes rectangles for the last measured size and populates the area at the content
        /// origin. Setting OffsetX to -1 and then raising its change notice again makes listeners
        /// see a change even when OffsetX was already -1, because the setter raises the notice only
        /// on a different value.
        /// </summary>
        public void UpdateLayoutAndViewPort()
        {
            calculateLayoutWithHandler(_lastMeasuredSize);
            UpdateViewport(Point.Zero, _lastMeasuredSize);
            OffsetX = -1;
            OnPropertyChanged("OffsetX");
            OnPropertyChanged("ScrollX");
        }

        public int Count { get; protected set; }

        public bool InvalidatedViewport { get; protected set; }

        double _offsetX;

        public double OffsetX
        {
            get
            {
                return _offsetX;
            }

            set
            {
                if (_offsetX != value)
                {
                    _offsetX = value;
                    OnPropertyChanged("OffsetX");
                }
            }
        }

        /// <summary>
        /// Before the first layout, Width and Height can be negative, and the guard skips that
        /// case. Otherwise the new size becomes the size used by all later layout and viewport
        /// passes, and the whole layout is recomputed.
        /// </summary>
        void Handle_SizeChanged(object sender, EventArgs e)
        {
            OnPropertyChanged("Width");
            HorizontalCollectionView sndr = (HorizontalCollectionView)sender;
            if (sndr.Height >= 0 && sndr.Width >= 0)
            {
                _lastMeasuredSize = new Size(sndr.Width, sndr.Height);
                UpdateLayoutAndViewPort();
            }
        }

        /// <summary>
        /// Runs the size handler with the control's current size, so a reload lays out without
        /// waiting for a size change.
        /// </summary>
        private void SetMeasuredSize()
        {
            Handle_SizeChanged(this, new EventArgs());
        }

        /// <summary>
        /// Each scroll runs a viewport pass at the new offset with the last measured size, then
        /// copies ScrollX into OffsetX.
        /// </summary>
        void Handle_Scrolled(object sender, ScrolledEventArgs e)
        {
            UpdateViewport(new Point(e.ScrollX, e.ScrollY), _lastMeasuredSize);
            OffsetX = ScrollX;
        }

        public void RegisterViewTypeForItemType<TView, TItem>() where TView : View
        {
            RegisterViewTypeForItemType(typeof(TView), typeof(TItem));
        }

        public Size GetContentSize => new Size(_container.Width, _container.Height);

        /// <summary>
        /// The data source is copied into a list once, so the count given to GetContentSize and the
        /// items given to calculateRects come from the same enumeration. Without a handler or a
        /// data source, the container takes the control's own size and no rectangles are made.
        /// </summary>
        protected virtual void calculateLayoutWithHandler(Size forSize)
        {
            var newSize = Size.Zero;

            if (LayoutHandler != null && dataSource != null)
            {
                List<Object> items = new List<Object>();
                int count = 0;
                foreach (var item in dataSource)
                {
                    items.Add(item);
                    count++;
                }
                Count = count;

                newSize = LayoutHandler.GetContentSize(this, Count, forSize);

                calculateRects(newSize, items);

                _container.WidthRequest = newSize.Width;
                _container.HeightRequest = newSize.Height;
                LayoutHandler.LayoutCalculationEnds(this);
            }
            else
            {
                _container.WidthRequest = Width;
                _container.HeightRequest = Height;
            }
        }

        /// <summary>
        /// Count must already hold the item total, because every rectangle is requested with it;
        /// calculateLayoutWithHandler sets it first. When no list is passed, the data source is
        /// enumerated again here.
        /// </summary>
        protected virtual void calculateRects(Size newContentSize, List<Object> items = null)
        {
            int i = 0;

            if (items == null)
            {
                items = new List<Object>();
                int count = 0;
                foreach (var item in dataSource)
                {
                    items.Add(item);
                    count++;
                }
            }

            foreach (var contextItem in items)
            {
                var rect = LayoutHandler.GetItemRect(this, i, Count, contextItem, newContentSize);
                rectLookup[contextItem.GetHashCode()] = rect;
                i++;
            }

            prepareLookupTables();
        }

        private void prepareLookupTables()
        {

        }

        /// <summary>
        /// Links are keyed by hash codes, so items or views whose hash codes collide overwrite each
        /// other's links.
        /// </summary>
        private void setViewLink(Object item, View view)
        {
            var hcontext = item.GetHashCode();
            contextViewLink[hcontext] = view;
            contextViewReversedLink[view.GetHashCode()] = hcontext;
        }

        private void clearContextViewLink()
        {
            contextViewLink.Clear();
            contextViewReversedLink.Clear();
        }

        private View getViewLinkedToItem(Object item)
        {
            int hitem = item.GetHashCode();
            if (contextViewLink.ContainsKey(hitem)) { return contextViewLink[hitem]; }
            return null;
        }

        /// <summary>
        /// The stored item hash is an int, whose GetHashCode is its own value, so this removes the
        /// forward link for the view's item.
        /// </summary>
        private void removeLinkToItem(View view)
        {
            int hview = view.GetHashCode();
            if (contextViewReversedLink.ContainsKey(hview))
            {
                contextViewLink.Remove(contextViewReversedLink[hview].GetHashCode());
                contextViewReversedLink.Remove(hview);
            }
        }

        private void removeLinkToItem(Object contextItem)
        {
            int hitem = contextItem.GetHashCode();
            if (contextViewLink.ContainsKey(hitem))
            {
                contextViewReversedLink.Remove(contextViewLink[hitem].GetHashCode());
                contextViewLink.Remove(hitem);
            }
        }

        public IEnumerable<View> Children()
        {
            return _contextViewPool.ToList();
        }

        /// <summary>
        /// Returns the time last stamped for the view, or DateTime.MinValue when it has none, and
        /// stamps it with now. Example: a view last stamped before a Reload returns a time earlier
        /// than lastReload and is rebound once; its new stamp is later, so the next pass leaves it
        /// alone.
        /// </summary>
        private DateTime upsertLastUpdate(View cv)
        {
            DateTime result = DateTime.MinValue;
            if (cv != null)
            {
                int hview = cv.GetHashCode();
                if (viewUpdates.ContainsKey(hview))
                {
                    result = viewUpdates[hview];
                }
                viewUpdates[hview] = DateTime.Now;
            }

            return result;
        }

        /// <summary>
        /// A view already linked to the item is taken back out of the reusable pool, where
        /// recycling may have put it, and is reported as not updated. Otherwise a pooled view of
        /// the right type or a new view is used. A pooled view's link to its previous item is
        /// dropped first, so that item cannot claim it back, and updated is true so the caller
        /// rebinds it.
        /// </summary>
        protected virtual View getViewFor(Object item, out bool updated)
        {
            View result = getViewLinkedToItem(item);
            if (result != null)
            {
                updated = false;
                removeViewFromReusables(result);
                return result;
            }

            updated = true;

            result = getReusableViewFor(item);

            if (result == null)
            {
                result = createViewFor(item);
            }
            else
            {
                removeLinkToItem(result);
            }

            setViewLink(item, result);

            return result;
        }

        /// <summary>
        /// Creates the view with the factory found for the item's type, walking up base types if
        /// needed. New views go into the set of all created views but are not attached here.
        /// </summary>
        protected virtual View createViewFor(Object item)
        {
            Type itemType = item.GetType();
            TypeFactory tf = getCellTypeFactoryForItemType(item, itemType);
            View newView = (View)tf.Create();
            _contextViewPool.Add(newView);
            return newView;
        }

        /// <summary>
        /// Distinct makes an item that falls in more than one rectangle appear only once.
        /// </summary>
        private List<Object> getPersistentItems(Rectangle[] persistentViewports)
        {
            var vis = persistentViewports.SelectMany(r => getPersistentItems(r)).Distinct().ToList();
            return vis;
        }

        /// <summary>
        /// Keeps DataSource order and only items still in the source, so rectangles left over from
        /// removed items produce no views.
        /// </summary>
        private List<Object> getPersistentItems(Rectangle persistentViewport)
        {
            var visibleItems = new HashSet<int>(rectLookup.Where(itemRect => itemRect.Value.IntersectsWith(persistentViewport)).Select(itemRect => itemRect.Key));
            return DataSource.Where(item => visibleItems.Contains(item.GetHashCode())).ToList();
        }

        /// <summary>
        /// Rectangle.Zero means no rectangle is known for the item; UpdateViewport skips such
        /// items.
        /// </summary>
        protected Rectangle getCalculatedRect(Object item)
        {
            int hitem = item.GetHashCode();
            if (rectLookup.ContainsKey(hitem))
            {
                return rectLookup[item.GetHashCode()];
            }
            return Rectangle.Zero;
        }

        /// <summary>
        /// A zero viewport size, as before the first measured size, skips the pass.
        /// </summary>
        public void UpdateViewport(Point contentOffset, Size viewPortSize)
        {
            if (viewPortSize == Size.Zero)
            {
                return;
            }

            if (dataSource != null && LayoutHandler != null)
            {
                var persistentViewports = LayoutHandler.GetPersistentViewport(this, new Rectangle(contentOffset, viewPortSize));
                var persistentItems = getPersistentItems(persistentViewports);
                bool hasUpdated = false;

                foreach (var item in persistentItems)
                {
                    var itemRect = getCalculatedRect(item);
                    if (itemRect != Rectangle.Zero)
                    {
                        bool updated;
                        var cv = getViewFor(item, out updated);
                        hasUpdated |= updated;

                        if (cv != null)
                        {
                            DateTime viewChanged = upsertLastUpdate(cv);
                            // The view is rebound when it was newly assigned to this item or was
                            // last placed before the latest Reload; otherwise its BindingContext
                            // is left as it is.
                            bool needUpdate = viewChanged < lastReload || updated;
                            if (needUpdate)
                            {
                                cv.BindingContext = item;
                            }
                            // Bounds are set on every pass, so a relayout also moves views that
                            // are already on screen.
                            AbsoluteLayout.SetLayoutBounds(cv, itemRect);
                            AbsoluteLayout.SetLayoutFlags(cv, AbsoluteLayoutFlags.None);

                            attachChildView(cv, itemRect.Size);

                        }
                    }
                }
                // Runs after all persistent items have taken their views, so only views linked to
                // items outside the kept areas are recycled.
                recycle(persistentItems);
                InvalidatedViewport = false;
            }
        }

        /// <summary>
        /// Adds the view only when it has no parent, so a view already in the container is not
        /// added twice; returns whether it was added.
        /// </summary>
        protected bool attachChildView(View xView, Size size)
        {
            bool inserted = false;
            if (xView.Parent == null)
            {
                this._container.Children.Add(xView);
                inserted = true;
            }

            return inserted;
        }

        /// <summary>
        /// The views to recycle are those whose linked item hash is not among the persistent items;
        /// their links are kept.
        /// </summary>
        protected virtual void recycle(IEnumerable<Object> persistentItems)
        {
            var idvisibleItems = persistentItems.Select(item => item.GetHashCode());
            var viewToRecycle = new HashSet<int>(contextViewLink.Keys).Except(idvisibleItems).ToList();
            foreach (var idcontextView in viewToRecycle)
            {
                var cv = contextViewLink[idcontextView];
                recycle(cv);
            }
        }

        private void detachView(View view)
        {
            this._container.Children.Remove(view);
        }

        /// <summary>
        /// Removing before adding keeps a view from being listed twice when it is recycled on
        /// consecutive passes while still out of view.
        /// </summary>
        protected virtual void recycle(View view)
        {
            detachView(view);
            Type viewType = view.GetType();
            if (!_reusablesPool.ContainsKey(viewType))
            {
                _reusablesPool[viewType] = new List<View>();
            }
            _reusablesPool[viewType].Remove(view);
            _reusablesPool[viewType].Add(view);
        }

        private void removeViewFromReusables(View view)
        {
            Type viewType = view.GetType();
            if (_reusablesPool.ContainsKey(viewType))
            {
                _reusablesPool[viewType].Remove(view);
            }
        }

        /// <summary>
        /// Looks up the factory registered for the item type and, if there is none, repeats the
        /// lookup on the base type; the assignability test holds for any non-null base type. A
        /// factory found on a base type is cached under the derived type, so the walk happens once
        /// per type.
        /// </summary>
        protected virtual TypeFactory getCellTypeFactoryForItemType(object item, Type itemType)
        {
            TypeFactory result = null;

            if (_viewTypesFactoryDefinitions.ContainsKey(itemType))
            {
                result = _viewTypesFactoryDefinitions[itemType];
            }
            if (result == null && typeof(System.Object).GetTypeInfo().IsAssignableFrom(itemType.GetTypeInfo().BaseType.GetTypeInfo()))//risali all'ereditarietà...
            {
                result = getCellTypeFactoryForItemType(item, itemType.GetTypeInfo().BaseType);
                _viewTypesFactoryDefinitions[itemType] = result;
            }


            return result;
        }

        //tenta di riutilizzare le celle presenti nel pool di riutilizzo.
        private Dictionary<Type, List<View>> _reusablesPool = new Dictionary<Type, List<View>>();

        /// <summary>
        /// The pool is keyed by the factory's view type, which matches the runtime type that
        /// recycle uses, because the factory creates exactly that type. The first pooled view is
        /// taken and removed from the pool.
        /// </summary>
        protected virtual View getReusableViewFor(object item)
        {
            View result = null;
            var cstFactory = getCellTypeFactoryForItemType(item, item.GetType());
            Type ty = cstFactory.Type;

            if (_reusablesPool.ContainsKey(ty) && _reusablesPool[ty].Any())
            {
                result = _reusablesPool[ty].First();
                _reusablesPool[ty].RemoveAt(0);
            }

            return result;
        }
    }
}
