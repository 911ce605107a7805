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
        /// A null key hashes to 0, as Equals treats two null keys as equal.
        /// </summary>
        public int GetHashCode(T obj)
        {
            var key = _converter(obj);
            return key == null ? 0 : key.GetHashCode();
        }
    }
}
