/*
 * Fixes ListSlice's read-only flag to true, so each edit through the slice throws
 * NotSupportedException.
 */
using System.Collections.Generic;

namespace ZalviRen.Utils.Collections
{
    public class ReadOnlyListSlice<T> : ListSlice<T>
    {
        public ReadOnlyListSlice(IList<T> underlyingList, int offset, int length)
            : base(underlyingList, offset, length, true) { }
        /// <summary>
        /// Covers from offset to the list's end as counted at construction.
        /// </summary>
        public ReadOnlyListSlice(IList<T> underlyingList, int offset)
            : base(underlyingList, offset, true) { }
        public ReadOnlyListSlice(IList<T> underlyingList) : base(underlyingList, true) { }
    }
}
