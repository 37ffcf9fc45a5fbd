using System;

namespace Nostromo.Attributes
{
    public enum PageState
    {
        Normal,
        Root
    }

    /// <summary>
    /// Describes a view model as a page: its route, title, state and parameter type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PageViewModelAttribute : Attribute
    {
        public string Route { get; set; }

        public string Title { get; set; }

        public PageState State { get; set; }

        public bool Abstract { get; set; }

        public Type Parameter { get; set; }
    }
}
