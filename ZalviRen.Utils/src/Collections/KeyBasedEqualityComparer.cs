using System;
using System.Collections.Generic;

namespace ZalviRen.Utils.Collections
{
    public class KeyBasedEqualityComparer<T, TKey> : IEqualityComparer<T>
    {
        private readonly Func<T, TKey> _converter;

        public KeyBasedEqualityComparer(Func<T, TKey> converter)
        {
            _converter = converter;
        }

        public bool Equals(T x, T y)
        {
            return Object.Equals(_converter(x), _converter(y));
        }

        /// <summary>
        /// Throws NullReferenceException for a null key, although Equals treats two null keys as
        /// equal.
        /// </summary>
        public int GetHashCode(T obj)
        {
            return _converter(obj).GetHashCode();
        }
    }
}
