/*
 * String-keyed object dictionary with value equality. Equals accepts only another
 * ComparableDictionary and delegates to the ContentEquals extension. GetHashCode adds up one
 * combined key/value hash per entry, so the enumeration order does not change the hash.
 */
using System.Collections.Generic;
using Shared.Extensions;

namespace Shared.Base.Types {
    public class ComparableDictionary : Dictionary<string, object>
    {
        public ComparableDictionary(Dictionary<string, object> dictionary) : base(dictionary)
        {
        }

        public override bool Equals(object obj)
        {
            if (obj is null) return false;
            if (!(obj is ComparableDictionary dictionary)) return false;

            return Equals(dictionary);
        }

        protected bool Equals(ComparableDictionary other)
        {
            return other.ContentEquals(this);
        }

        public override int GetHashCode()
        {
            var hash = 0;
            foreach (var entry in this)
            {
                hash += System.HashCode.Combine(entry.Key, entry.Value);
            }
            return hash;
        }
    }
}
