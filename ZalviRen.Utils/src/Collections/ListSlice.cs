/*
 * Presents a window over another IList<T> as a list of its own, mapping slice index i to
 * List[Offset + i]. Reads, searches and copies go straight to List. Edits go to List too and
 * adjust Count, so the window grows or shrinks while Offset stays fixed. When IsReadOnly is set,
 * those edits throw NotSupportedException. Count follows only edits made through the slice, not
 * changes made on List directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalviRen.Utils.Collections
{
    public class ListSlice<T> : IList<T>
    {
        /// <summary>
        /// Every read and write is forwarded to this list; the setter is public, so swapping it
        /// changes what the slice shows while Offset and Count stay as they were.
        /// </summary>
        public IList<T> List { get; set; }

        /// <summary>
        /// Stores the window as given: slice index i maps to underlyingList[offset + i] for i below
        /// length.
        /// </summary>
        public ListSlice(IList<T> underlyingList, int offset, int length, bool isReadOnly)
        {
            List = underlyingList;
            Offset = offset;
            Count = length;
            IsReadOnly = isReadOnly;
        }
        /// <summary>
        /// Length runs to the end of the list as it is now, e.g. 5 items with offset 2 give length
        /// 3.
        /// </summary>
        public ListSlice(IList<T> underlyingList, int offset, bool isReadOnly)
            : this(underlyingList, offset, underlyingList.Count - offset, isReadOnly) { }
        public ListSlice(IList<T> underlyingList, bool isReadOnly)
            : this(underlyingList, 0, underlyingList.Count, isReadOnly) { }
        public ListSlice(IList<T> underlyingList, int offset)
            : this(underlyingList, offset, false) { }


        /// <summary>
        /// Fixed for the life of the slice; only Count moves as items are added or removed.
        /// </summary>
        int Offset { get; set; }
        public int Count { get; private set; }
        public bool IsReadOnly { get; private set; }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        public IEnumerator<T> GetEnumerator()
        {
            return Enumerate().GetEnumerator();
        }
        /// <summary>
        /// Lazily yields the window in order, re-reading Count each step, so edits made through the
        /// slice during enumeration change how far it goes.
        /// </summary>
        IEnumerable<T> Enumerate()
        {

            for (int ix = 0; ix < Count; ++ix)
                yield return List[ix + Offset];
        }




        #region IList<T> Members
        /// <summary>
        /// Throws whether or not the slice is read-only.
        /// </summary>
        public void Clear()
        {
            throw new NotSupportedException();
        }

        public bool Contains(T item)
        {
            return IndexOf(item) >= 0;
        }


        /// <summary>
        /// Scans only the window with the default comparer and returns a slice-relative index, e.g.
        /// a match at List[5] with Offset 3 gives 2.
        /// </summary>
        public int IndexOf(T item)
        {
            for (int ix = 0; ix < Count; ix++)
                if (EqualityComparer<T>.Default.Equals(List[ix + Offset], item))
                    return ix;
            return -1;
        }

        /// <summary>
        /// Inserting shifts every underlying item from index + Offset onward right by one,
        /// including items past the window's end.
        /// </summary>
        public void Insert(int index, T item)
        {
            if (IsReadOnly)
                throw new NotSupportedException("Cannot modify read-only list");
            List.Insert(index + Offset, item);
            ++Count;
        }

        /// <summary>
        /// Looks the item up before the flag is checked, so on a read-only slice an absent item
        /// returns false and only a found one reaches RemoveAt and throws.
        /// </summary>
        public bool Remove(T item)
        {
            var index = IndexOf(item);
            if (index < 0)
                return false;
            RemoveAt(index);
            return true;
        }

        /// <summary>
        /// Items after the removed one, inside and beyond the window, move left by one; Count
        /// shrinks so the window ends one item earlier.
        /// </summary>
        public void RemoveAt(int index)
        {
            if (IsReadOnly)
                throw new NotSupportedException("Cannot modify read-only list");
            List.RemoveAt(index + Offset);
            --Count;
        }

        /// <summary>
        /// Inserts just past the window's last item, not at the list's end: with [a,b,c,d], Offset
        /// 1 and Count 2, Add(x) gives [a,b,c,x,d] and the slice [b,c,x].
        /// </summary>
        public void Add(T item)
        {
            if (IsReadOnly)
                throw new NotSupportedException("Cannot modify read-only list");
            List.Insert(Offset + Count, item);
            ++Count;
        }


        /// <summary>
        /// The set path honours IsReadOnly; the get path reads regardless of the flag.
        /// </summary>
        public T this[int index]
        {
            get
            {
                return List[index + Offset];
            }
            set
            {
                if (IsReadOnly)
                    throw new NotSupportedException("Cannot modify read-only list");
                List[index + Offset] = value;
            }
        }


        #region ICollection<T> Members

        public void CopyTo(T[] array, int arrayIndex)
        {
            for (int ix = 0; ix < Count; ix++)
                array[ix + arrayIndex] = List[ix + Offset];
        }


        public T[] ToArray()
        {
            var rval = new T[Count];
            for (int ix = 0; ix < Count; ix++)
                rval[ix] = List[ix + Offset];
            return rval;
        }
        #endregion

        /// <summary>
        /// These List&lt;T&gt;-style helpers pass the slice itself to CollectionHelper, not List.
        /// </summary>
        public void AddRange(IEnumerable<T> collection)
        {
            CollectionHelper.AddRange(this, collection);
        }

        /// <summary>
        /// Shares List, Offset and Count with a read-only view; its Count is fixed now, so later
        /// adds or removals through this slice do not move its end.
        /// </summary>
        public ReadOnlyListSlice<T> AsReadOnly()
        {
            return new ReadOnlyListSlice<T>(List, Offset, Count);
        }

        public int BinarySearch(T item)
        {
            return CollectionHelper.BinarySearch(this, item);
        }

        public int BinarySearch(T item, IComparer<T> comparer)
        {
            return CollectionHelper.BinarySearch(this, item, comparer);
        }

        public int BinarySearch(int index, int count, T item, IComparer<T> comparer)
        {
            return CollectionHelper.BinarySearch(this, index, count, item, comparer);
        }

        public List<K> ConvertAll<K>(Func<T, K> converter)
        {
            return CollectionHelper.ConvertAll(this, converter);
        }

        public bool Exists(Predicate<T> match)
        {
            return CollectionHelper.Exists(this, match);
        }

        public T Find(Predicate<T> match)
        {
            return CollectionHelper.Find(this, match);
        }

        public List<T> FindAll(Predicate<T> match)
        {
            return CollectionHelper.FindAll(this, match);
        }

        public int FindIndex(Predicate<T> match)
        {
            return CollectionHelper.FindIndex(this, match);
        }

        public int FindIndex(int startIndex, Predicate<T> match)
        {
            return CollectionHelper.FindIndex(this, startIndex, match);
        }

        public int FindIndex(int startIndex, int count, Predicate<T> match)
        {
            return CollectionHelper.FindIndex(this, startIndex, count, match);
        }

        public T FindLast(Predicate<T> match)
        {
            return CollectionHelper.FindLast(this, match);
        }

        public int FindLastIndex(Predicate<T> match)
        {
            return CollectionHelper.FindLastIndex(this, match);
        }

        public int FindLastIndex(int startIndex, Predicate<T> match)
        {
            return CollectionHelper.FindLastIndex(this, startIndex, match);
        }

        public int FindLastIndex(int startIndex, int count, Predicate<T> match)
        {
            return CollectionHelper.FindLastIndex(this, startIndex, count, match);
        }

        public void ForEach(Action<T> action)
        {
            CollectionHelper.ForEach(this, action);
        }

        public List<T> GetRange(int index, int count)
        {
            return CollectionHelper.GetRange(this, index, count);
        }

        public void InsertRange(int index, IEnumerable<T> collection)
        {
            CollectionHelper.InsertRange(this, index, collection);
        }

        public int LastIndexOf(T item)
        {
            return CollectionHelper.LastIndexOf(this, item);
        }

        public int LastIndexOf(T item, int index)
        {
            return CollectionHelper.LastIndexOf(this, item, index);
        }

        public int LastIndexOf(T item, int index, int count)
        {
            return CollectionHelper.LastIndexOf(this, item, index, count);
        }

        public int RemoveAll(Predicate<T> match)
        {
            return CollectionHelper.RemoveAll(this, match);
        }

        public void RemoveRange(int index, int count)
        {
            CollectionHelper.RemoveRange(this, index, count);
        }

        public bool TrueForAll(Predicate<T> match)
        {
            return CollectionHelper.TrueForAll(this, match);
        }


        #endregion


    }
}
