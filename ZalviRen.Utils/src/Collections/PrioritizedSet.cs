using System.Collections;
using System.Collections.Generic;

namespace ZalviRen.Utils.Collections
{
    /// <summary>
    /// Allows you to store items in the collection by priority instead of insertion
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class PrioritizedSet<T> : IEnumerable
    {
        List<Node<T>> _set;

        /// <summary>
        /// Initializes a new instance of the <see cref="T:ZalviRen.Utils.Collections.PrioritizedSet"/> class.
        /// </summary>
        public PrioritizedSet()
        {
            _set = new List<Node<T>>();
        }

        /// <summary>
        /// Number of items in the set
        /// </summary>
        public int Count
        {
            get { return _set.Count; }
        }

        /// <summary>
        /// Add the specified item and priority. Lower priority number is first in the list
        /// </summary>
        /// <param name="item">Item.</param>
        /// <param name="priority">Priority.</param>
        public void Add(T item, int priority)
        {
            // Linear scan keeps the list sorted by ascending priority; each add costs O(n) in the
            // worst case.
            for(int i = 0; i < _set.Count; i++)
            {
                // Strict greater-than places a new item after existing items of equal priority, so
                // ties keep insertion order. Adding priorities 2, 1, 2 yields order 1, 2, 2 with
                // the first 2 ahead.
                if(_set[i].Priority > priority)
                {
                    _set.Insert(i, new Node<T>
                        {
                            Item = item,
                            Priority = priority
                        });
                    return;
                }
            }

            // No higher priority was found, so the item goes at the end; this also covers an empty
            // set.
            _set.Insert(_set.Count, new Node<T>
                {
                    Item = item,
                    Priority = priority
                });
        }

        /// <summary>
        /// Removes the item at the specified index.
        /// </summary>
        /// <param name="index">Index.</param>
        public void RemoveAt(int index)
        {
            _set.RemoveAt(index);
        }

        /// <summary>
        /// Pops the head off of the list and returns it
        /// </summary>
        public T Pop()
        {
            // Throws on an empty set; check Count before popping.
            var item = _set[0].Item;
            _set.RemoveAt(0);
            return item;
        }

        /// <summary>
        /// Read the item at the specified index.
        /// </summary>
        /// <param name="index">Index.</param>
        public T this[int index]
        {
            get { return _set[index].Item; }
        }

        #region IEnumerable

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Gets the enumerator.
        /// </summary>
        /// <returns>The enumerator.</returns>
        public IEnumerator<T> GetEnumerator()
        {
            return Enumerate().GetEnumerator();
        }

        IEnumerable<T> Enumerate()
        {
            // Count is re-read on every step, so removing items during enumeration shortens the
            // walk rather than throwing.
            for(int i = 0; i < Count; i ++)
            {
                yield return _set[i].Item;
            }
        }

        #endregion

        class Node<K>
        {
            public K Item;
            public int Priority;
        }
    }
}
