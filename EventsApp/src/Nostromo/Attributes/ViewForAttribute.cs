using System;

namespace Nostromo
{
    /// <summary>
    /// Marks a view as the one shown for the given view model type (see ViewFactory).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ViewForAttribute : Attribute
    {
        public ViewForAttribute(Type viewModelType)
        {
            ViewModelType = viewModelType;
        }

        public Type ViewModelType { get; }
    }
}
