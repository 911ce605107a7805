using System.Collections.Generic;

namespace ZalviRen.Utils.Collections
{
    /// <summary>
    /// Extension forms of <see cref="CollectionHelper"/> methods whose static form cannot take
    /// <c>this</c> (a <c>params</c> parameter) or puts another parameter first.
    /// </summary>
    public static class CollectionExtensions
    {
        /// <summary>
        /// Merges the lists into one array in the order they are given; see
        /// <see cref="CollectionHelper.FlattenList{T}(IList{T}[])"/>.
        /// </summary>
        public static T[] FlattenList<T>(this IList<T>[] chunks)
        {
            return CollectionHelper.FlattenList(chunks);
        }

        /// <summary>
        /// <see cref="CollectionHelper.FoldLeft{T,K}(K, IEnumerable{T}, FoldDelegate{K,T})"/> with
        /// the collection first.
        /// </summary>
        public static K FoldLeft<T, K>(this IEnumerable<T> collection, K seed, FoldDelegate<K, T> fold)
        {
            return CollectionHelper.FoldLeft(seed, collection, fold);
        }

        /// <summary>
        /// <see cref="CollectionHelper.Max{T}(T[])"/> as an extension on an array.
        /// </summary>
        public static T Max<T>(this T[] items)
        {
            return CollectionHelper.Max(items);
        }
    }
}
