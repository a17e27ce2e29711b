/*
 * String list with value equality. Equals accepts only another ComparableList and delegates to the
 * ContentEquals extension. GetHashCode adds up the item hashes, so element order does not change
 * it, and null items add zero.
 */
using System.Collections.Generic;
using Shared.Extensions;

namespace Shared.Base.Types
{
    public class ComparableList : List<string>
    {
        public ComparableList()
        {
        }

        public ComparableList(IEnumerable<string> list) : base(list)
        {
        }

        public override bool Equals(object obj)
        {
            if (obj is null) return false;
            if (!(obj is ComparableList list)) return false;

            return Equals(list);
        }

        protected bool Equals(ComparableList other)
        {
            return other.ContentEquals(this);
        }

        public override int GetHashCode()
        {
            var hash = 0;
            foreach (var item in this)
            {
                hash += item?.GetHashCode() ?? 0;
            }
            return hash;
        }
    }
}
