// Stand-in for the RangeTree library, which no registry here serves. Items are kept ordered by
// the start of their range; the README names it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace RangeTree
{
    /// <summary>
    /// A closed range: From and To both belong to it.
    /// </summary>
    public struct Range<T> where T : IComparable<T>
    {
        public Range(T from, T to)
        {
            From = from;
            To = to;
        }

        public T From { get; }
        public T To { get; }

        public bool Contains(T value)
        {
            return From.CompareTo(value) <= 0 && To.CompareTo(value) >= 0;
        }

        public bool Intersects(Range<T> other)
        {
            return From.CompareTo(other.To) <= 0 && To.CompareTo(other.From) >= 0;
        }
    }

    public interface IRangeProvider<T> where T : IComparable<T>
    {
        Range<T> Range { get; }
    }

    public class RangeTree<TKey, T> where TKey : IComparable<TKey> where T : IRangeProvider<TKey>
    {
        private readonly List<T> _items;

        /// <param name="rangeComparer">Orders the items by the start of their range.</param>
        public RangeTree(IEnumerable<T> items, IComparer<T> rangeComparer)
        {
            _items = items.ToList();
            _items.Sort(rangeComparer);
        }

        public List<T> Query(TKey value)
        {
            return Query(new Range<TKey>(value, value));
        }

        public List<T> Query(Range<TKey> range)
        {
            // Items are ordered by start, so those that start after the range can't meet it.
            return _items.TakeWhile(x => x.Range.From.CompareTo(range.To) <= 0)
                .Where(x => x.Range.Intersects(range)).ToList();
        }
    }
}
