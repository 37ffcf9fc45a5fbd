/*
 * True when type is assignable to T: T itself, a subtype or an implementer.
 */
using System;

namespace AppCore
{
    public static class Utils
    {
        public static bool ImplementsInterface<T>(Type type)
        {
            return typeof(T).IsAssignableFrom(type);
        }
    }
}
