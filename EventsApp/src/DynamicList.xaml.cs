/*
 * Shows a list whose rows come from the ListVMVisualizzati collection of a bound source object,
 * chooses each row's view from its view-model type, and turns taps into commands instead of
 * selections. Setting DynamicSource reassigns ItemsSource through OnItemSourceChange, and one
 * static template selector, shared by all lists, asks ViewFactory for each BaseCellViewModel's
 * view type and caches one DataTemplate per type.
 */
using Nostromo.Shared.Views;
using System;
using System.Collections;
using Xamarin.Android;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
    public partial class DynamicList : Xamarin.Android.ListViewCustomRenderer
    {
        /// <summary>
        /// Read only in the constructor, so changing it affects lists created afterwards.
        /// </summary>
        public static ListViewCachingStrategy DefaultCachingStrategy = ListViewCachingStrategy.RecycleElementAndDataTemplate;

        /// <summary>
        /// Defaults to null; every change is forwarded to ItemsSource by OnItemSourceChange.
        /// </summary>
        public new static readonly BindableProperty DynamicSourceProperty = BindableProperty.Create("DynamicSource", typeof(EventsApp.Core.DynamicListSource),
          typeof(DynamicList), default(EventsApp.Core.DynamicListSource), propertyChanged: OnItemSourceChange);

        public static readonly BindableProperty ShowSeparatorProperty = BindableProperty.Create("ShowSeparator", typeof(Boolean),
            typeof(DynamicList), default(Boolean));

        public EventsApp.Core.DynamicListSource DynamicSource
        {
            get => (EventsApp.Core.DynamicListSource)GetValue(DynamicSourceProperty);
            set => SetValue(DynamicSourceProperty, value);
        }

        public Boolean ShowSeparator
        {
            get => (Boolean)GetValue(ShowSeparatorProperty);
            set => SetValue(ShowSeparatorProperty, value);
        }


        /// <summary>
        /// Shared by every DynamicList, so its type-to-template cache grows across all instances.
        /// </summary>
        static DynamicListDataTemplate s_dtpl = new DynamicListDataTemplate();

        public DynamicList() : base(caching: DefaultCachingStrategy)
        {
            InitializeComponent();
            // Assigned after InitializeComponent, so it replaces any template set in the markup.
            ItemTemplate = s_dtpl;

            ItemTapped += OnItemTapped;
        }


        private static void OnItemSourceChange(BindableObject bindable, object oldValue, object newValue)
        {
            var cntlView = bindable as DynamicList;

            // A null source, or a null ListVMVisualizzati, sets ItemsSource to null and empties
            // the list.
            cntlView.ItemsSource = (IEnumerable)(newValue as EventsApp.Core.DynamicListSource)?.ListVMVisualizzati;
        }

        void OnSelection(object sender, SelectedItemChangedEventArgs e)
        {
            SelectedItem = null;
            return;
        }

        private void OnItemTapped(object sender, ItemTappedEventArgs e)
        {
            // Cleared first so the tapped row does not stay selected.
            SelectedItem = null;

            if (e.Item != null)
            {
                var tmp = e.Item as EventsApp.Core.BaseCellViewModel;
                // The command receives null as its parameter; an item without a command does
                // nothing.
                tmp.ItemCommand?.Execute(null);
            }

        }


    }



    public class DynamicListDataTemplate : Xamarin.Forms.DataTemplateSelector
    {
        /// <summary>
        /// Keyed by view type, so view models mapped to the same view share one template.
        /// </summary>
        private System.Collections.Generic.Dictionary<System.Type, Xamarin.Forms.DataTemplate> _templates;

        public DynamicListDataTemplate() : base()
        {
            //Empty dictionary, initialized at runtime
            if (_templates == null) _templates = new System.Collections.Generic.Dictionary<System.Type, Xamarin.Forms.DataTemplate>();
        }

        protected override Xamarin.Forms.DataTemplate OnSelectTemplate(object item, Xamarin.Forms.BindableObject container)
        {
            var tmp = item as EventsApp.Core.BaseCellViewModel;

            if (tmp == null)
            {
                // Items that are not BaseCellViewModel get no template.
                return null;
            }

            Type type = EventsApp.Core.ViewFactory.Instance.GetViewTypeForModel(tmp);

            // A template is created on the first request for a type and reused on every later one.
            if (!_templates.ContainsKey(type))
            {
                //Questa istanza di DataTemplate non viene MAI distrutta, quindi non crea leak
                var template = new Xamarin.Forms.DataTemplate(type);
                _templates.Add(type, template);

            }

            return _templates[type];
        }
    }



}
