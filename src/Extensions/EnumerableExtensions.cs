using System.Collections.Generic;
using System.Linq;

namespace Shared.Extensions
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Produces a string with all items in the sequence concatenated delimited by ", ".
        /// Use this simple helper function if you are just printing the output to the command line.
        /// </summary>
        /// <param name="source">The source enumerable.</param>
        /// <returns>
        /// A string with the elements of the sequence. For null it will return "#NULL#", for empty
        /// it will return "[]" and for any other sequence it will be "[item1, item2]"
        /// </returns>

        public static string ToArrayString<T>(this IEnumerable<T> source)
        {
            if (source == null)
            {
                return "#NULL#";
            }
            else
            {
                // string.Join calls ToString on each item and writes null items as empty text, so
                // [a, null] prints "[a, ]".
                return "[" + string.Join(", ", source) + "]";
            }
        }

        /// <summary>
        /// Order-insensitive but duplicate-sensitive: both sides are sorted first. Null counts as
        /// empty. [2, 1, 1] equals [1, 1, 2] but not [1, 2]. TValue must be comparable by the
        /// default comparer.
        /// </summary>
        public static bool ContentEquals<TValue>(this IEnumerable<TValue> list, IEnumerable<TValue> otherList)
        {
            return (otherList ?? new List<TValue>()).OrderBy(value => value)
                .SequenceEqual(
                    (list ?? new List<TValue>()).OrderBy(value => value)
                );
        }

        /// <summary>
        /// Pairs are sorted by key before comparing, so insertion order is ignored. Values use
        /// KeyValuePair default equality. A null dictionary equals an empty one.
        /// </summary>
        public static bool ContentEquals<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, IDictionary<TKey, TValue> otherDictionary)
        {
            return (otherDictionary ?? new Dictionary<TKey, TValue>()).OrderBy(kvp => kvp.Key)
                .SequenceEqual(
                    (dictionary ?? new Dictionary<TKey, TValue>()).OrderBy(kvp => kvp.Key)
                );
        }
    }
}
