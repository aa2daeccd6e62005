using System.Collections.Generic;
using System.Linq;

namespace Shared.Base.Types
{
    /// <summary>
    /// A list that equals another one with the same items in the same order.
    /// </summary>
    public class ComparableList : List<string>
    {
        public ComparableList()
        {
        }

        public ComparableList(IEnumerable<string> items) : base(items)
        {
        }

        public override bool Equals(object obj)
        {
            return obj is ComparableList other && this.SequenceEqual(other);
        }

        public override int GetHashCode()
        {
            return this.Aggregate(Count, (hash, item) => hash * 31 + (item?.GetHashCode() ?? 0));
        }
    }
}
