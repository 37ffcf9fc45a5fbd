using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Nostromo;
using Xamarin.Forms;

namespace EventsApp.Core
{
    /// <summary>
    /// Finds the view type for a view model from the [ViewFor] attributes of the registered
    /// assemblies. A view model without its own view uses the view of its nearest base type.
    /// </summary>
    public class ViewFactory
    {
        readonly Dictionary<Type, Type> _views = new Dictionary<Type, Type>();

        public static ViewFactory Instance { get; private set; }

        /// <summary>
        /// Makes this factory the shared Instance.
        /// </summary>
        public void Initialize()
        {
            Instance = this;
        }

        public void Register(Type viewModelType, Type viewType)
        {
            _views[viewModelType] = viewType;
        }

        public virtual void RegisterAssembly(Assembly assembly)
        {
            foreach (var type in assembly.GetTypes())
            {
                foreach (var viewFor in type.GetCustomAttributes<ViewForAttribute>(false))
                {
                    Register(viewFor.ViewModelType, type);
                }
            }
        }

        public Type GetViewTypeForModel(object model)
        {
            for (var type = model.GetType(); type != null; type = type.GetTypeInfo().BaseType)
            {
                var viewType = FindViewType(type);
                if (viewType != null)
                    return viewType;
            }
            throw new InvalidOperationException("Nessuna vista registrata per " + model.GetType());
        }

        protected virtual Type FindViewType(Type viewModelType)
        {
            return _views.TryGetValue(viewModelType, out var viewType) ? viewType : null;
        }
    }

    /// <summary>
    /// The app's factory: besides [ViewFor], a concrete view model "XxxViewModel" without a
    /// registered view finds the view named XxxView, XxxCellView, XxxViewCell, Xxx or XxxPage (the
    /// list cells carry no [ViewFor]).
    /// </summary>
    public class AppDynViewFactory : ViewFactory
    {
        static readonly string[] s_viewSuffixes = { "View", "CellView", "ViewCell", "", "Page" };

        readonly Dictionary<string, Type> _viewsByName = new Dictionary<string, Type>();

        public override void RegisterAssembly(Assembly assembly)
        {
            base.RegisterAssembly(assembly);
            foreach (var type in assembly.GetTypes().Where(t => !t.GetTypeInfo().IsAbstract && typeof(Element).IsAssignableFrom(t)))
            {
                _viewsByName[type.Name] = type;
            }
        }

        protected override Type FindViewType(Type viewModelType)
        {
            var viewType = base.FindViewType(viewModelType);
            if (viewType != null || viewModelType.GetTypeInfo().IsAbstract || !viewModelType.Name.EndsWith("ViewModel"))
                return viewType;

            var stem = viewModelType.Name.Substring(0, viewModelType.Name.Length - "ViewModel".Length);
            return s_viewSuffixes
                .Select(suffix => _viewsByName.TryGetValue(stem + suffix, out var view) ? view : null)
                .FirstOrDefault(view => view != null);
        }
    }
}
