using System.Collections.Generic;
using System.Linq;

namespace Shared.Base.Types
{
    /// <summary>
    /// A dictionary that equals another one with the same keys and equal values.
    /// </summary>
    public class ComparableDictionary : Dictionary<string, object>
    {
        public ComparableDictionary(IDictionary<string, object> dictionary) : base(dictionary)
        {
        }

        public override bool Equals(object obj)
        {
            return obj is ComparableDictionary other && Count == other.Count &&
                   this.All(entry => other.TryGetValue(entry.Key, out var value) && Equals(entry.Value, value));
        }

        public override int GetHashCode()
        {
            return Keys.Aggregate(Count, (hash, key) => hash ^ key.GetHashCode());
        }
    }
}
