namespace Melnoro.Core
{
    using System;
    using System.Collections.Generic;

    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (T item in items)
            {
                action(item);
            }
        }

        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (T item in items)
            {
                collection.Add(item);
            }
        }

        /// <summary>
        /// The value of key, added as a new TValue when missing.
        /// </summary>
        public static TValue FindOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key) where TValue : new()
        {
            return dictionary.FindOrAdd(key, () => new TValue());
        }

        /// <summary>
        /// The value of key, added from create when missing.
        /// </summary>
        public static TValue FindOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TValue> create)
        {
            if (!dictionary.TryGetValue(key, out TValue value))
            {
                value = create();
                dictionary.Add(key, value);
            }

            return value;
        }

        /// <summary>
        /// Inserts item into a list kept in comparer's order.
        /// </summary>
        /// <param name="afterEqual">Whether item goes after the items that compare equal to it, so
        /// that equal items keep the order they came in, or before them.</param>
        public static void InsertSorted<T>(this List<T> list, T item, IComparer<T> comparer, bool afterEqual)
        {
            int low = 0, high = list.Count;
            while (low < high)
            {
                int middle = low + (high - low) / 2;
                int order = comparer.Compare(list[middle], item);
                if (order < 0 || (order == 0 && afterEqual))
                {
                    low = middle + 1;
                }
                else
                {
                    high = middle;
                }
            }

            list.Insert(low, item);
        }

        public static IEnumerable<T> ItemToEnumerable<T>(this T item)
        {
            yield return item;
        }

        /// <summary>
        /// Orders byte arrays byte by byte; a shorter array that starts the longer one comes first.
        /// </summary>
        public static int CompareTo(this byte[] a, byte[] b)
        {
            return ((ReadOnlySpan<byte>)a).SequenceCompareTo(b);
        }

        /// <summary>
        /// Orders nullable values, null first.
        /// </summary>
        public static int CompareTo<T>(this T? a, T? b) where T : struct, IComparable<T>
        {
            return Nullable.Compare(a, b);
        }
    }
}
