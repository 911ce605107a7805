using System;
using System.Collections.Generic;
using ZalviRen.Utils.Collections;
using System.Linq;

namespace ZalviRen.Utils
{
    /// <summary>
    /// Static helper class for performing actions on <see cref="object"/> instances.
    /// </summary>
    public static class ObjectHelper
    {
        /// <summary>
        /// Checks a and b for null values.
        /// </summary>
        /// <param name="a">The instance to check for null.</param>
        /// <param name="b">The instance to check for null.</param>
        /// <returns>True if either instance is null.</returns>
        public static bool EitherNull(object a, object b)
        {
            // True also when both are null; false only when neither is.
            return a == null || b == null;
        }

        /// <summary>
        /// Returns a combined hashcode value for the specified <paramref name="objects"/>.
        /// </summary>
        /// <typeparam name="T">Type of the object.</typeparam>
        /// <param name="objects">Enumerable list of objects.</param>
        /// <returns>The combined hashcode.</returns>
        public static int CombinedHashCodes<T>(IEnumerable<T> objects)
        {
            // Seed 0, and each step multiplies by 397 and then XORs, so order matters: hash codes
            // 1 then 2 give (1*397)^2 = 399, while 2 then 1 give 795. A null reference element
            // throws on GetHashCode.
            return CollectionHelper.FoldLeft<T, int>(0, objects, (a, b) => (a * 397) ^ b.GetHashCode());
        }

    }
}
