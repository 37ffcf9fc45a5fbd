using System;

namespace Nostromo
{
    /// <summary>
    /// Marks a class that the container registers, as itself and as its interfaces, with one
    /// shared instance (resolved through Container.Default).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DependencyAttribute : Attribute
    {
    }
}
