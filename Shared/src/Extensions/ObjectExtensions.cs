using System.Collections.Generic;

namespace Shared.Extensions
{
    public static class ObjectExtensions
    {
        public static string PrintClassName(this object obj)
        {
            return obj?.GetType().Name ?? "null";
        }

        public static string ToArrayString<T>(this IEnumerable<T> items)
        {
            return items == null ? "" : string.Join(", ", items);
        }
    }
}
