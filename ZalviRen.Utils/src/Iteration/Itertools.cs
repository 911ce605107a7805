using System;

namespace ZalviRen.Utils.Iteration
{
    /// <summary>
    /// Helpers for sequences and arrays.
    /// </summary>
    public static class Itertools
    {
        /// <summary>
        /// Concatenates the arrays in the order given.
        /// </summary>
        public static T[] ArrayJoin<T>(params T[][] arrays)
        {
            var length = 0;
            foreach (var array in arrays)
            {
                length += array.Length;
            }
            var result = new T[length];
            var position = 0;
            foreach (var array in arrays)
            {
                Array.Copy(array, 0, result, position, array.Length);
                position += array.Length;
            }
            return result;
        }
    }
}
