using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ZalviRen.Utils.Collections
{
    public static class CollectionHelper
    {
        public static IEnumerable<int> Range(int stop){
            return Range( 0, stop );
        }

        public static IEnumerable<int> Range( int start, int stop ){
            return Range( start, stop, 1 );
        }

        /// <summary>
        /// The stop value is exclusive. Because this is an iterator, none of the body runs until
        /// enumeration starts, so a zero step throws on the first MoveNext rather than at the call.
        /// </summary>
        public static IEnumerable<int> Range( int start, int stop, int step ){
            if(step > 0){
                for(int ix = start; ix < stop; ix += step){
                    yield return ix;
                }
            }else if(step < 0){
                for(int ix = start; ix > stop; ix += step){
                    yield return ix;
                }
            }else{
                throw new ArgumentException( "Step must not be a non-zero value", "step" );
            }
        }

        static IEnumerable<int> ListRange( int startIndex, int count, bool startFromTail ){
            if(!startFromTail){
                return Range( startIndex, startIndex + count );
            }

            // Yields the same indices as the forward case in descending order. Example: startIndex
            // 2 and count 3 yield 4, 3, 2. A count of 0 gives Range(s-1, s-1, -1), which is empty.
            return Range( startIndex + count - 1, startIndex - 1, -1 );
        }
        
        /// <summary>Behaves like <see cref="List{T}.RemoveAll(System.Predicate{T})"/>, except it works on any
        /// <see cref="IList{T}"/>, rather than a <see cref="List{T}"/></summary>
        /// <returns>Returns the number of elements that were removed from the list.</returns>
        public static int RemoveAll<T>( IList<T> list, Predicate<T> match ){
            // Two-pass compaction. The first loop skips the leading run of kept items, which stay
            // where they are. After that, ix is the write cursor and ix2 the read cursor. Kept
            // items slide down in their original order, and the tail is trimmed at the end. The
            // predicate runs once per element. Example: [1,2,3,4] with "is even": ix stops at 1, 3
            // is written to index 1, 4 is skipped, and RemoveRange(list, 2, 2) leaves [1,3] and
            // returns 2.
            int itemCount = list.Count, ix = 0;
            for(; ix < itemCount && !match.Invoke( list[ ix ] ); ix++){
            }

            for(int ix2 = ix + 1; ix2 < itemCount; ix2++){
                if(!match.Invoke( list[ ix2 ] )){
                    list[ ix++ ] = list[ ix2 ];
                }
            }

            // The list's size hasn't changed yet, so this removes everything from the write cursor
            // to the end. On an empty list it is RemoveRange(list, 0, 0), which does nothing.
            RemoveRange( list, ix, list.Count - ix );
            return itemCount - list.Count;
        }

        /// <summary>Removes all duplicates from a list. It behaves like <see cref="List{T}.RemoveAll"/>, but 
        /// removes any items that have a duplicate within the same list. Order is preserved.</summary>
        /// <param name="equalityComparer">An <see cref="IEqualityComparer{T}"/> to be used in checking equality. If
        /// <c>null</c>, <see cref="EqualityComparer{T}.Default"/> will be used.</param>
        /// <returns>Returns the number of elements that were removed from the list.</returns>
        public static int RemoveDuplicates<T>( IList<T> list, IEqualityComparer<T> equalityComparer = null ){
            equalityComparer = equalityComparer ?? EqualityComparer<T>.Default;
            // Positions [0, offsetItems) hold the distinct items kept so far, and the first
            // element is always kept. Writes go to offsetItems, which never passes ix, so no
            // unread item is overwritten. An empty list ends with RemoveRange(list, 1, -1), in
            // which neither loop runs.
            int itemCount = list.Count, offsetItems = 1;

            for(int ix = 1; ix < list.Count; ix++){
                // Each item is compared against the kept prefix only, so the cost is quadratic in
                // the list length. Example: [a,b,a,c] keeps a and b, skips the second a, copies c
                // to index 2, then trims 1 item to give [a,b,c].
                if(FindIndex( list, 0, offsetItems, delegate( T item ){
                    return equalityComparer.Equals( item, list[ ix ] );
                } ) < 0){
                    list[ offsetItems++ ] = list[ ix ];
                }
            }

            RemoveRange( list, offsetItems, list.Count - offsetItems );
            return itemCount - list.Count;
        }
        
        /// <summary>Behaves like <see cref="List{T}.RemoveRange(int, int)"/>, except it works on any
        /// <see cref="IList{T}"/>, rather than a <see cref="List{T}"/></summary>
        public static void RemoveRange<T>( IList<T> list, int index, int count ){
            // Shifts the tail down over the removed range, then deletes surplus slots from the
            // end. Removing from the end avoids shifting the remaining elements on every RemoveAt.
            // The index parameter doubles as the write cursor and ends at the new Count. Example:
            // [0,1,2,3,4,5] with index 1 and count 2 copies 3,4,5 to positions 1..3, then removes
            // positions 5 and 4, giving [0,3,4,5].
            for(int sourceIx = index + count; sourceIx < list.Count; sourceIx++){
                list[ index++ ] = list[ sourceIx ];
            }

            for(int destIx = list.Count - 1; destIx >= index; destIx--){
                list.RemoveAt( destIx );
            }
        }

        /// <summary>Returns kthe first element that matches <paramref name="match"/>, returning it to the caller
        /// after removing it from the list. If no element matches, <paramref name="default"/> will be returned,
        /// and the list will be unaffected.</summary>
        public static T Pop<T>( IList<T> list, Predicate<T> match, T @default ){
            // Only the first match is removed.
            int index = FindIndex( list, match );
            if(index >= 0){
                return Pop( list, index );
            }

            return @default;
        }

        /// <summary>Returns the element at <paramref name="index"/>, returning it to the caller
        /// after removing it from the list.</summary>
        public static T Pop<T>( IList<T> list, int index ){
            // The element is read before RemoveAt shifts later elements down.
            T element = list[index];
            list.RemoveAt( index );
            return element;
        }
        
        /// <summary>Converts all items in collection to a <see cref="List{T}"/>. To be used with
        /// <see cref="Enumerable"/> because its <see cref="IEnumerable{T}.ConvertAll{T}"/> doesn't work.</summary>
        public static List<K> ConvertAll<T, K>( this IEnumerable<T> collection, Func<T, K> converter ){
            // The filter accepts every item.
            return ConvertAll( collection, converter, delegate( T _ ){ return true; } );
        }

        /// <summary>Converts all items in collection to a <see cref="List{T}"/>. To be used with
        /// <see cref="Enumerable"/> because its <see cref="IEnumerable{T}.ConvertAll{T}"/> doesn't work.</summary>
        public static List<K> ConvertAll<T, K>( this IEnumerable<T> collection, Func<T, K> converter, Predicate<T> filter ){
            return ConvertAll( collection, new List<K>(), converter, filter );
        }

        /// <summary>Converts all items in collection to type <typeparamref name="T3"/>, using the provided conversion method.</summary>
        /// <typeparam name="T1">The generic type of the source collection.</typeparam>
        /// <typeparam name="T2">The generic type to convert to.</typeparam>
        /// <typeparam name="T3">A type that can receive the conversion output. This should
        /// be a <see cref="ICollection{T}"/>, <see cref="List{T}"/>, <see cref="HashSet{T}"/>, etc.</typeparam>
        public static T3 ConvertAll<T1, T2, T3>( IEnumerable<T1> collection, T3 output, Func<T1,T2> converter, Predicate<T1> filter )
            where T3 : ICollection<T2>
        {
            foreach(T1 input in collection){
                if(filter( input )){
                    output.Add( converter( input ) );
                }
            }

            return output;
        }

        /// <summary>Performs a binary search using the default <see cref="Comparer{T}"/> to
        /// check for equality.</summary>
        /// <returns>The index of the element if found. Otherwise, returns -1.</returns>
        public static int BinarySearch<T>( IList<T> list, T item ){
            return BinarySearch( list, item, Comparer<T>.Default );
        }

        /// <returns>The index of the element if found. Otherwise, returns -1.</returns>
        public static int BinarySearch<T>( IList<T> list, T item, IComparer<T> comparer ){
            return BinarySearch( list, 0, list.Count, item, comparer );
        }

        /// <returns>The index of the element if found. Otherwise, returns -1.</returns>
        public static int BinarySearch<T>( IList<T> list, int index, int count, T item, IComparer<T> comparer ){
            return BinarySearch( list, index, count, item, comparer.Compare );
        }

        /// <returns>The index of the element if found. Otherwise, returns -1.</returns>
        public static int BinarySearch<T>( IList<T> list, int index, int count, T item, Comparison<T> comparison ){
            // ixHigh is inclusive, so a count of 0 gives ixHigh = index - 1 and an immediate -1.
            // The range must be sorted by the same comparison. With duplicates, any one of the
            // equal indices may be returned. The miss value is plain -1, not the complement of an
            // insertion point.
            return BinarySearchRecursive( list, index, index + count - 1, item, comparison );
        }

        static int BinarySearchRecursive<T>( IList<T> list, int ixLow, int ixHigh, T item, Comparison<T> comparison ){
            if(ixHigh < ixLow){
                return -1;
            }

            //Basically (a + b)/2. But we borrow an optimization from JDK to make it more efficient.
            int ixMid = ixLow + (ixHigh - ixLow)/2, compareTo = comparison.Invoke( list[ixMid], item );
            // A negative result means the middle element sorts before item, so the search
            // continues in the upper half. The recursion depth is about log2(count).
            if(compareTo < 0){
                return BinarySearchRecursive( list, ixMid + 1, ixHigh, item, comparison );
            }else if(compareTo > 0){
                return BinarySearchRecursive( list, ixLow, ixMid - 1, item, comparison );
            }else{
                return ixMid;
            }
        }
        
		public static List<T> FindAll<T>( this IEnumerable<T> enumerable, Predicate<T> match ){
            return FindAll( enumerable, new List<T>(), match );
        }

		public static K FindAll<T, K>( this IEnumerable<T> enumerable, K output, Predicate<T> match )
            where K : ICollection<T>
        {
            foreach(T item in enumerable){
                if(match( item )){
                    output.Add( item );
                }
            }
            
            return output;
        }

        public static List<T> FindAll<T>( IEnumerable enumerable, Predicate<T> match ){
            List<T> list = new List<T>();
            // foreach over a non-generic enumerable casts each element to T. An element of another
            // type throws InvalidCastException.
            foreach(T item in enumerable){
                if(match( item )){
                    list.Add( item );
                }
            }
            
            return list;
        }

        /// <summary>Returns the first index i which <paramref name="match"/> while <paramref name="list"/>[i]
        /// to return <c>true</c>.</summary>
        public static int FindIndex<T>( this IList<T> list, Predicate<T> match ){
            return FindIndex( list, 0, match );
        }

        /// <summary>Returns the first index i which <paramref name="match"/> while <paramref name="list"/>[i]
        /// to return <c>true</c>.</summary>
        /// <param name="startIndex">The index to start searching for.</param>
        public static int FindIndex<T>( IList<T> list, int startIndex, Predicate<T> match ){
            // A startIndex past Count gives a negative count, which makes an empty range, so the
            // result is -1 rather than an exception.
            return FindIndex( list, startIndex, list.Count - startIndex, match );
        }

        /// <summary>Returns the first index i which <paramref name="match"/> while <paramref name="list"/>[i]
        /// to return <c>true</c>.</summary>
        /// <param name="startIndex">The index to start searching for.</param>
        /// <param name="count">The number of elements to consider for matching.</param>
        public static int FindIndex<T>( IList<T> list, int startIndex, int count, Predicate<T> match ){
            return FindIndex( list, ListRange( startIndex, count, false ), match );
        }

        /// <summary>Returns the last index i which <paramref name="match"/> while <paramref name="list"/>[i]
        /// to return <c>true</c>.</summary>
        public static int FindLastIndex<T>( IList<T> list, Predicate<T> match ){
            return FindLastIndex( list, 0, match );
        }

        /// <summary>Returns the last index i which <paramref name="match"/> while <paramref name="list"/>[i]
        /// to return <c>true</c>.</summary>
        /// <param name="startIndex">The index to start searching for.</param>
        public static int FindLastIndex<T>( IList<T> list, int startIndex, Predicate<T> match ){
            return FindLastIndex( list, startIndex, list.Count - startIndex, match );
        }

        /// <summary>Returns the last index i which <paramref name="match"/> while <paramref name="list"/>[i]
        /// to return <c>true</c>.</summary>
        /// <param name="startIndex">The index to start searching for.</param>
        /// <param name="count">The number of elements to consider for matching.</param>
        public static int FindLastIndex<T>( IList<T> list, int startIndex, int count, Predicate<T> match ){
            // Scans [startIndex, startIndex+count) from its high end downward. Here startIndex is
            // the low bound of the window, not the position the backward search starts from.
            return FindIndex( list, ListRange( startIndex, count, true ), match );
        }

        static int FindIndex<T>( IList<T> list, IEnumerable<int> indicesToCheck, Predicate<T> match ){
            // Indices are not checked here. An index outside the list fails in the list's own
            // indexer.
            foreach(int ix in indicesToCheck){
                if(match( list[ ix ] )){
                    return ix;
                }
            }

            return -1;
        }
        
        /// <summary>Determines the first index within <c>list</c> which <c>item == list[index]</c>.
        /// If no item matches, -1 will be returned.</summary>
        public static int IndexOf<T>( this IList<T> list, T item ){
            return IndexOf( list, item, 0 );
        }

        /// <summary>Determines the first index within <c>list</c>, in the range 
        /// of [<paramref name="index"/>..(Count-1)], which <c>item == list[index]</c>.
        /// If no item matches, -1 will be returned.</summary>
        public static int IndexOf<T>( IList<T> list, T item, int index ){
            return IndexOf( list, item, index, list.Count - index );
        }

        /// <summary>Determines the first index within <c>list</c>, in the range [<paramref name="index"/>..<paramref name="count"/>], which 
        /// <c>item == list[index]</c>. If no item matches, -1 will be returned.</summary>
        public static int IndexOf<T>( this IList<T> list, T item, int index, int count ){
            return IndexOf( list, item, ListRange( index, count, false ) );
        }

        /// <summary>Determines the last index within <c>list</c> which <c>item == list[index]</c>.
        /// If no item matches, -1 will be returned.</summary>
        public static int LastIndexOf<T>( IList<T> list, T item ){
            return LastIndexOf( list, item, 0 );
        }

        /// <summary>Determines the last index within <c>list</c>, in the range 
        /// of [<paramref name="index"/>..(Count-1)], which <c>item == list[index]</c>.
        /// If no item matches, -1 will be returned.</summary>
        public static int LastIndexOf<T>( IList<T> list, T item, int index ){
            return LastIndexOf( list, item, index, list.Count - index );
        }

        /// <summary>Determines the last index within <c>list</c>, in the range [<paramref name="index"/>..<paramref name="count"/>], which 
        /// <c>item == list[index]</c>. If no item matches, -1 will be returned.</summary>
        public static int LastIndexOf<T>( IList<T> list, T item, int index, int count ){
            // Same window rule as FindLastIndex: [index, index+count) is scanned from the high end
            // down.
            return IndexOf( list, item, ListRange( index, count, true ) );
        }

        static int IndexOf<T>( IList<T> list, T item, IEnumerable<int> indicesToCheck ){
            foreach(int ix in indicesToCheck){
                // Static object.Equals: true for the same reference or two nulls, false if only
                // one side is null, and otherwise it calls the virtual Equals(object). Value types
                // are boxed, and no IEqualityComparer is used.
                if(Equals( list[ix], item )){
                    return ix;
                }
            }

            return -1;
        }

        /// <summary>Finds the first instance of <c>pattern</c> in <c>list</c>.</summary>
        public static int IndexOf<T>( IList<T> list, IList<T> pattern ){
            return IndexOf( list, pattern, 0 );
        }

        /// <summary>
        /// Naive match that tries every start position, so the cost is up to list length times
        /// pattern length. A partial match running off the end fails on the bounds check. An empty
        /// pattern matches at startIndex when startIndex &lt; Count.
        /// </summary>
        public static int IndexOf<T>( IList<T> list, IList<T> pattern, int startIndex ){
            for(int ix = startIndex; ix < list.Count; ix++){
                bool found = true;
                for(int patternIx = 0; patternIx < pattern.Count; patternIx++){
                    if(ix + patternIx >= list.Count || !Equals( pattern[ patternIx ], list[ix + patternIx] )){
                        found = false;
                        break;
                    }
                }
                if(found){
                    return ix;
                }
            }

            return -1;
        }
        
        /// <returns>Returns the first element that matches the predicate, returning <c>default(<typeparamref name="T"/>)</c>
        /// if no elements match.</returns>
        public static T Find<T>( this IEnumerable<T> enumerable, Predicate<T> match ){
            foreach(T item in enumerable){
                if(match( item )){
                    return item;
                }
            }

            // A match whose value is default(T) looks the same as no match. Use FindIndex when
            // that matters.
            return default(T);
        }
        
        /// <returns>Returns the last element that matches the predicate, returning <c>default(<typeparamref name="T"/>)</c>
        /// if no elements match.</returns>
        public static T FindLast<T>( IList<T> list, Predicate<T> match ){
            int index = FindLastIndex( list, match );
            if(index < 0){
                // Same ambiguity as Find: a matching element equal to default(T) can't be told
                // apart from no match.
                return default(T);
            }

            return list[ index ];
        }

        /// <returns>True if and only if given a collection and a match predicate, returns
        /// <c>true</c> if an only if the predicate matches at least one element.</returns>
        public static bool Exists<T>( this IEnumerable<T> enumerable, Predicate<T> match ){
            foreach(T item in enumerable){
                if(match( item )){
                    return true;
                }
            }

            return false;
        }

        /// <returns>Given a collection and a match predicate, returns <c>true</c> if every element
        /// that has been seen t8hus far matches the predicate (in particular, TrueForAll({}, x) == true).</returns>
        public static bool TrueForAll<T>( IEnumerable<T> enumerable, Predicate<T> match ){
            foreach(T item in enumerable){
                if(!match( item )){
                    return false;
                }
            }
            
            return true;
        }
        
        /// <summary>Applies <paramref name="action"/> on all elements of <paramref name="enumerable"/>. Don't attempt
        /// to modify <paramref name="enumerable"/> while it's being enumerated, though you can
        /// modify anything that is in <paramref name="enumerable"/>.</summary>
        public static void ForEach<T>( IEnumerable<T> enumerable, Action<T> action ){
            foreach(T item in enumerable){
                action( item );
            }
        }

        /// <summary>Applies <paramref name="action"/> on all elements of <paramref name="segment"/>.</summary>
        public static void ForEach<T>( ArraySegment<T> segment, Action<T> action ){
            ForEach( ToEnumerable( segment ), action );
        }

        /// <returns>A collection of all T elements of <paramref name="segment"/>.</returns>
        public static IEnumerable<T> ToEnumerable<T>( ArraySegment<T> segment ){
            for(int ix = 0; ix < segment.Count; ix++){
                yield return segment.Array[ segment.Offset + ix ];
            }
        }
        
        /// <returns>A new array containing the elements of <paramref name="segment"/>.</returns>
        public static T[] ToArray<T>( ArraySegment<T> segment ){
            // The cast binds the call to the overload taking a list of segments. The ICollection
            // overload would also accept the array, and would return the segments themselves.
            return ToArray( (IList<ArraySegment<T>>) new ArraySegment<T>[]{ segment } );
        }
        
        /// <returns>A new array containing the elements of all the specified <paramref name="segments"/>.</returns>
        public static T[] ToArray<T>( IList<ArraySegment<T>> segments ){
            // Sums the segment lengths to size the result, then copies them back to back. Example:
            // segments of 3 and 2 give a 5-element array, with the second segment starting at
            // index 3.
            T[] array = new T[ FoldLeft( 0, segments, delegate( int len, ArraySegment<T> segment ){
                return len + segment.Count;
            } ) ];

            int index = 0;
            foreach(ArraySegment<T> segment in segments){
                // A default ArraySegment has a null Array, which Array.Copy rejects even when
                // Count is 0.
                Array.Copy( segment.Array, segment.Offset, array, index, segment.Count );
                index += segment.Count;
            }

            return array;
        }

        /// <summary>Behaves like <see cref="Array.Copy(Array, int, Array, int, int)"/> except it works on 
        /// <see cref="IList{T}"/>. May not be very efficient, except on <see cref="IList{T}"/> that can fast-copy such as <see cref="List{T}"/>.</summary>
        public static void Copy<T>( IList<T> sourceList, int sourceIndex, IList<T> destinationList, int destinationIndex, int length ){
            for(int ix = 0; ix < length; ix++){
                destinationList[ destinationIndex + ix ] = sourceList[ sourceIndex + ix ];
            }
        }

        /// <summary>Behaves like <see cref="List{T}.GetRange(int, int)"/> except that it works on an <see cref="IList{T}"/>.</summary>
        public static List<T> GetRange<T>( IList<T> sourceList, int index, int count ){
            List<T> range = new List<T>();
            for(int ix = 0; ix < count; ix++){
                range.Add( sourceList[ index + ix ] );
            }
            return range;
        }

        /// <summary>Sets all the elements of a list to the given <paramref name="value"/>. Does not affect count.</summary>
        public static void Fill<T>( IList<T> list, T value ){
            for(int ix = 0; ix < list.Count; ix++){
                list[ ix ] = value;
            }
        }

        /// <summary>If <paramref name="list"/> already contains <paramref name="oldEntity"/>, this
        /// replaces it with <paramref name="newEntity"/>. Otherwise, <paramref name="newEntity"/>
        /// is added to the end of the list.</summary>
        public static void Replace<T>( IList<T> list, T oldEntity, T newEntity ){
            // Only the first occurrence, found by the list's own IndexOf, is replaced. Later
            // duplicates stay.
            int index = list.IndexOf( oldEntity );
            if(index >= 0){
                list[ index ] = newEntity;
            }else{
                list.Add( newEntity );
            }
        }

        /// <summary>Adds a collection of objects to the end of the list (should be behave like
        /// <see cref="List{T}.AddRange"/>, except it works with any <see cref="IList{T}"/>.</summary>
        public static void AddRange<T>( IList<T> list, IEnumerable<T> collection ){
            // Inserting at Count appends.
            InsertRange( list, list.Count, collection );
        }

        /// <summary>Inserts a collection of objects to the list at the given index, inserted in the order that
        /// they appear in the collection.</summary>
        public static void InsertRange<T>( IList<T> list, int index, IEnumerable<T> collection ){
            foreach(T item in collection){
                // Incrementing index keeps the items in collection order. Each Insert shifts the
                // elements after it.
                list.Insert( index++, item );
            }
        }

        /// <summary>Inserts <paramref name="item"/> before the first element that satisfies <paramref name="predicate"/>.
        /// If the element does not exist, <paramref name="item"/> is inserted at the end. No changes are made
        /// to <paramref name="predicate"/>.</summary>
        /// <returns>Returns the index at which <paramref name="item"/> was inserted.</returns>
        public static int InsertBefore<T>( List<T> list, T item, Predicate<T> predicate ){
            // Takes a List<T> so that its built-in FindIndex can be used.
            int index = list.FindIndex( predicate );
            if(index >= 0){
                list.Insert( index, item );
                return index;
            }else{
                list.Add( item );
                return list.Count - 1;
            }
        }

        public static DefaultDictionary<K,T> ToDictionary<T, K>( IEnumerable<T> enumerable, Func<T,K> converter ){
            return ToDictionary( enumerable, converter, delegate( T a ){ return a; } );
        }

        public static DefaultDictionary<K,V> ToDictionary<T, K, V>( IEnumerable<T> enumerable, Func<T,K> keyConverter, Func<T,V> valueConverter ){
            return ToDictionary( enumerable, keyConverter, valueConverter, delegate( T _ ) { return true; } );
        }

        public static DefaultDictionary<K,V> ToDictionary<T, K, V>( IEnumerable<T> enumerable, Func<T,K> keyConverter, Func<T,V> valueConverter, Predicate<T> filter ){
            DefaultDictionary<K,V> dict = new DefaultDictionary<K,V>();

            foreach(T item in enumerable){
                if(filter( item )){
                    dict.Add( keyConverter( item ), valueConverter( item ) );
                }
            }

            return dict;
        }

        /// <returns>Returns a <see cref="Dictionary{TKey, TValue}"/> by using the <paramref name="converter"/> to convert
        /// each <typeparamref name="T"/> to its key <typeparamref name="K"/>, with the element itself as the value.</returns>
        public static Dictionary<K,T> ToStrictDictionary<T, K>( this IEnumerable<T> enumerable, Func<T,K> converter ){
            return ToStrictDictionary( enumerable, converter, delegate( T a ){ return a; } );
        }

        /// <returns>Returns a <see cref="Dictionary{TKey, TValue}"/> by using the <paramref name="keyConverter"/> to convert
        /// <typeparamref name="T"/> to <typeparamref name="K"/>, and <paramref name="valueConverter"/> to convert <typeparamref name="T"/>
        /// to <typeparamref name="V"/>.</returns>
        public static Dictionary<K,V> ToStrictDictionary<T, K, V>( IEnumerable<T> enumerable, Func<T,K> keyConverter, Func<T,V> valueConverter ){
            Dictionary<K,V> dict = new Dictionary<K,V>();
            foreach(T item in enumerable){
                // Dictionary.Add throws ArgumentException on a repeated key and
                // ArgumentNullException on a null key.
                dict.Add( keyConverter( item ), valueConverter( item ) );
            }

            return dict;
        }

        public static IDictionary<K,List<T>> Aggregate<T, K>( IEnumerable<T> enumerable, Func<T,K> keyConverter ){
            return Aggregate( enumerable, keyConverter, delegate( T a ){ return a; } );
        }

        public static IDictionary<K,List<V>> Aggregate<T, K, V>( IEnumerable<T> enumerable, Func<T,K> keyConverter, Func<T,V> valueConverter ){
            // C appears only in the return type and the constraint, so it can't be inferred and
            // the type arguments are given explicitly.
            return Aggregate<T,K, List<V>,V>( enumerable, keyConverter, valueConverter );
        }

        public static IDictionary<K,C> Aggregate<T, K, C, V>( IEnumerable<T> enumerable, Func<T,K> keyConverter, Func<T,V> valueConverter )
            where C : ICollection<V>, new()
        { 
            // C has a parameterless constructor by the new() constraint, so the factory can create
            // an empty collection of any such type.
            DefaultDictionary<K,C> dict = new DefaultDictionary<K, C>( delegate(){
                return new C();
            } );

            foreach(T item in enumerable){
                dict[keyConverter( item )].Add( valueConverter( item ) );
            }

            return dict;
        }

        /// <summary>
        /// Compares two lists. 
        /// First, a shorter list is considered less than a longer one.
        /// Then, if lists have the same number of elements, list1[0] is 
        /// compared to list2[0] using default comparer (<see cref="Comparer{T}.Default"/>).
        /// Next, list1[1] is compared to list2[1], and so on, until the lists turn
        /// out to be either completely equal or unequal.
        /// </summary>
        /// <returns>
        /// Returns 0 if lists are of equal length and list1[x].CompareTo(list2[x]) 
        /// returns 0. The latter condition must be true for all 0 &lt;= x &lt; list1.Count or
        /// ListN1.Count, which ever is smaller.
        /// </returns>
        public static int CompareLists<T>( IList<T> list1, IList<T> list2 ){
            // Elements are compared before lengths. [2] against [1,5] is positive because 2 > 1.
            // Length decides only once the shorter list is exhausted, so [1] against [1,5] is -1.
            int biggestSize = Math.Max( list1.Count, list2.Count );
            for(int ix = 0; ix < biggestSize; ix++){
                if(ix == list1.Count)
                    return -1;
                else if(ix == list2.Count)
                    return 1;

                int cmpValue = Comparer<T>.Default.Compare( list1[ix], list2[ix] );
                if(cmpValue != 0)
                    return cmpValue;
            }

            return 0;
        }

        public static int CompareDictionaries<K,V>( IDictionary<K,V> dict1, IDictionary<K,V> dict2 ){
            // Counts decide first. A key missing from dict2 returns 1. Values are compared only
            // when dict1's value is an IComparable<V>, so null values and values of other types
            // don't affect the result. Two empty dictionaries return 0.
            int cmp = dict1.Count.CompareTo( dict2.Count );
            if(cmp != 0)
                return cmp;

            foreach(K key in dict1.Keys){
                cmp = dict2.ContainsKey( key ) ? 0 : 1;
                if(cmp != 0)
                    return cmp;
                if(dict1[ key ] is IComparable<V>){
                    cmp = Comparer<V>.Default.Compare( dict1[ key ], dict2[ key ] );
                    if(cmp != 0)
                        return cmp;
                }
            }

            return cmp;
        }

        public static T Max<T>( params T[] items ){
            // An empty items array throws IndexOutOfRangeException. On ties, the first item wins.
            T maxItem = items[0];
            for(int ix = 1; ix < items.Length; ix++){
                if(Comparer<T>.Default.Compare( items[ix], maxItem ) > 0){
                    maxItem = items[ix];
                }
            }

            return maxItem;
        }

        public static T Min<T>( params T[] items ){
            // Same empty-array and tie rules as Max.
            T minItem = items[0];
            for(int ix = 1; ix < items.Length; ix++){
                if(Comparer<T>.Default.Compare( items[ix], minItem ) < 0){
                    minItem = items[ix];
                }
            }

            return minItem;
        }

        /// <summary>Returns an enumerable of subarray chunks. Each chunk has a set
        /// max length (carrying over the remainder from the previous chunk), except
        /// for the last chunk. Zero-length chunks can be returned, but only for
        /// empty arrays. For example, Chunk( new byte[]{}, 8 ) will return exactly 0
        /// elements when enumerated. Chunk( new byte[]{ 1, 2, 3, 4, 5 }, 2 ) will return
        /// exactly 3 chunks, two of length 2 and one of length 1.</summary>
        /// <param name="data">The array that holds the data.</param>
        /// <param name="maxChunkLength">The maximum length of any chunk (also the length of all chunks, besides the last one,
        /// optionally). If -1, this value defaults to the full length of the given array.</param>
        /// <param name="initialOffset">The offset to use when copying data from the array.</param>
        /// <param name="totalLength">The number of elements to copy. If -1, this value defaults to the rest of the array after initialOffset.</param>
        /// <typeparam name="T">The type of the array to split into pieces. In practice, this is
        /// usually <see cref="byte"/>.</typeparam>
        public static IEnumerable<T[]> Chunk<T>( this T[] data, int maxChunkLength = -1, int initialOffset = 0, int totalLength = -1 ){
            if(maxChunkLength == -1){
                maxChunkLength = data.Length;
            }

            if(totalLength == -1){
                totalLength = data.Length - initialOffset;
            }

            // chunksCreated counts elements consumed, not chunks. Example: 5 elements with a
            // maximum of 2 give chunks at 0, 2 and 4, of sizes 2, 2 and 1. The method body,
            // including the -1 defaults, runs lazily on first enumeration.
            for(int chunksCreated = 0; chunksCreated < totalLength; chunksCreated += maxChunkLength){
                int startPos = initialOffset + chunksCreated;
                int chunkSize = Math.Min( totalLength - chunksCreated, maxChunkLength );
                // When one chunk covers the whole array from position 0, the caller's own array is
                // yielded uncopied. Writing to that chunk changes data.
                if(startPos == 0 && chunkSize == data.Length){
                    yield return data;
                    continue;
                }
                T[] chunk = new T[chunkSize];
                Array.Copy( data, startPos, chunk, 0, chunkSize );
                yield return chunk;
            }
        }

        /// <summary>Given a <paramref name="list"/> of <typeparamref name="T"/> and a
        /// <paramref name="converter"/> <see cref="Func{T1,TResult}"/> going from
        /// <typeparamref name="T"/> to a <see cref="IList{T}"/> of <typeparamref name="K"/>,
        /// to a flat <see cref="IList{T}"/> of <typeparamref name="K"/>.</summary>
        public static IList<K> Flatten<T, K>( IEnumerable<T> list, Func<T, IList<K>> converter ){
            List<K> output = new List<K>();
            foreach(T item in list){
                // List.AddRange throws ArgumentNullException if the converter returns null.
                output.AddRange( converter( item ) );
            }

            return output;
        }

        /// <returns>Merges a set of lists into one array in the order their lists are given.</returns>
        /// <exception cref="ArgumentNullException">If <paramref name="chunks"/> is <c>null</c>.</exception>
        public static T[] FlattenList<T>( params IList<T>[] chunks ){
            if(chunks == null){
                throw new ArgumentNullException( "chunks" );
            }

            // Total length from the sum of the chunk counts. Example: chunks of 2 and 3 give a
            // 5-element array, with the second chunk pasted at 2.
            T[] output = new T[ FoldLeft( 0, chunks, delegate( int sum, IList<T> b ){ return sum + b.Count; } ) ];
            int pasteAt = 0;

            foreach(IList<T> chunk in chunks){
                chunk.CopyTo( output, pasteAt );
                pasteAt += chunk.Count;
            }

            return output;
        }

        public static T[] ToArray<T>( ICollection<T> collection ){
            return ToArray( collection, delegate( T a ){ return a; } );
        }

        /// <summary>Converts a <see cref="ICollection{T}"/> of <typeparamref name="T"/> to
        /// an <see cref="Array{T}"/> of type <typeparamref name="K"/>, using a <paramref name="converter"/></summary>
        public static K[] ToArray<T,K>( ICollection<T> collection, Func<T,K> converter ){
            // The array is sized from Count. The collection must enumerate exactly that many
            // items, or the index runs past the end.
            K[] array = new K[collection.Count];
            int index = 0;
            foreach(T item in collection){
                array[index++] = converter( item );
            }

            return array;
        }

        /// <summary>Converts a <see cref="Dictionary{TKey, TValue}"/> to two separate arrays: one containing the keys, and one 
        /// containing the values.</summary>
        public static void ToArrays<K, V>( IDictionary<K,V> dict, out K[] keys, out V[] values ){
            keys = new K[dict.Count];
            values = new V[dict.Count];
            int index = 0;
            // keys[i] and values[i] form a pair, in the dictionary's enumeration order.
            foreach(KeyValuePair<K,V> pair in dict){
                keys[index] = pair.Key;
                values[index] = pair.Value;
                index++;
            }
        }

        /// <summary>Converts an enumerable of <typeparamref name="T"/> to a set of <typeparamref name="K"/>,
        /// applying a <paramref name="converter"/> function to each item in the collection.</summary>
        [CLSCompliant( false )]
        public static HashSet<K> ToHashSet<T, K>( IEnumerable<T> enumerable, Func<T,K> converter ){
            return ToHashSet( enumerable, converter, delegate( T _){ return true; } );
        }

        /// <summary>Converts an enumerable of <typeparamref name="T"/> to a set of <typeparamref name="K"/>, 
        /// applying a <paramref name="converter"/> function to each item in the collection.</summary>
        [CLSCompliant( false )]
        public static HashSet<K> ToHashSet<T, K>( IEnumerable<T> enumerable, Func<T,K> converter, Predicate<T> condition ){
            // Items that convert to equal values collapse into one, so the set can be smaller than
            // the number of items passing condition.
            HashSet<K> set = new HashSet<K>();
            foreach(T item in enumerable){
                if(!condition( item ))
                    continue;

                set.Add( converter( item ) );
            }

            return set;
        }

        /// <summary>For each item in the a <paramref name="collection"/> of generic type <typeparamref name="T"/>,
        /// determines the output of the <paramref name="fold"/> method recursively, using the <paramref name="seed"/>
        /// as the initial input to the first invocation of the method.</summary>
        public static K FoldLeft<T, K>( K seed, IEnumerable<T> collection, FoldDelegate<K,T> fold ) {
            K value = seed;
            foreach(T item in collection){
                value = fold( value, item );
            }

            return value;
        }

        public static int Count<T>( IEnumerable<T> collection, Predicate<T> predicate ) {
            // Adds 1 per match while folding from a seed of 0.
            return FoldLeft(0, collection, delegate(int count, T val){ return count + (predicate( val ) ? 1 : 0); });
        }

        public static int Count<T>( IEnumerable collection, Predicate<T> predicate ) {
            return FoldLeft(0, collection, delegate(int count, T val){ return count + (predicate( val ) ? 1 : 0); });
        }

        public static K FoldLeft<T, K>( K seed, IEnumerable collection, FoldDelegate<K,T> fold ) {
            K value = seed;
            // Same per-element cast to T as the non-generic FindAll: an element of another type
            // throws InvalidCastException.
            foreach(T item in collection){
                value = fold( value, item );
            }

            return value;
        }

        /// <summary>Sorts the given <paramref name="collection"/> using the given <paramref name="key"/> converter, which
        /// allows to sort by a member of the element <typeparamref name="T"/>.</summary>
        public static void Sort<T, K>( this List<T> collection, Func<T,K> key, bool reverse = false ){
            if(!reverse){
                // List.Sort is not stable, so elements with equal keys may change order. The key
                // is computed on every comparison, not once per element.
                collection.Sort(delegate( T a, T b ){
                    return Comparer<K>.Default.Compare( key( a ), key( b ) );
                });
            }else{
                collection.Sort(delegate( T a, T b ){
                    return Comparer<K>.Default.Compare( key( b ), key( a ) ); //flipping a and b makes comparison reverse
                });
            }
        }

        /// <summary>Returns a sorted list of the items given. For <see cref="List{T}"/>s
        /// and arrays, use <see cref="Sort(List{T})"/>.</summary>
        public static IList<T> Sorted<T>( IEnumerable<T> items ){
            List<T> list = new List<T>(items);
            // Uses Comparer<T>.Default, which throws InvalidOperationException when T has no
            // usable comparison.
            list.Sort();
            return list;
        }

        /// <summary>Returns a sorted copy of the given <paramref name="items"/> using the given <paramref name="key"/> converter
        /// to convert <typeparamref name="T"/> to the object to actually sort by.</summary>
        public static IList<T> Sorted<T, K>( this IEnumerable<T> items, Func<T,K> key, bool reverse = false ){
            // Sorts a copy, so items is left untouched.
            List<T> list = new List<T>(items);
            Sort( list, key, reverse );
            return list;
        }

        /// <summary>
        /// Stable partition. Non-matching items stream out as they are found, while matching ones
        /// are buffered until the source ends. Each enumeration runs the source and the predicate
        /// again.
        /// </summary>
        public static IEnumerable<T> SortToBack<T>( IEnumerable<T> items, Predicate<T> predicate ){
            List<T> matched = new List<T>();
            foreach(T item in items){
                if(predicate( item ))
                    matched.Add( item );
                else
                    yield return item;
            }

            foreach(T item in matched){
                yield return item;
            }
        }

        public static void Shuffle<T>( IList<T> list, Random random = null ){
            // Fisher–Yates: each pass swaps a uniformly chosen index in [0, ix) into position
            // ix-1, which fixes that position. On .NET Framework, a new Random is time-seeded, so
            // instances made close together can repeat the same order. Pass a shared Random for
            // repeated calls.
            random = random ?? new Random();
            // The loop stops at 2 because a single remaining element has nowhere else to go.
            for(int ix = list.Count; ix > 1; ix--) {
                int ix2 = random.Next(ix);
                T temp = list[ix2];
                list[ix2] = list[ix-1];
                list[ix-1] = temp;
            }
        }
    }
}
