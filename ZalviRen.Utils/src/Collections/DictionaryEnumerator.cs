/*
 * Adapts a generic key/value pair enumerator to the non-generic IDictionaryEnumerator interface.
 * Each member forwards to the wrapped enumerator, and Key, Value and Entry read its current pair
 * on every call.
 */
using System.Collections;
using System.Collections.Generic;

namespace ZalviRen.Utils.Collections
{
    /// <summary>
    /// Exposes a generic key/value enumerator through the non-generic IDictionaryEnumerator.
    /// </summary>
    public class DictionaryEnumerator<TKey, TValue> : IDictionaryEnumerator
    {
        private readonly IEnumerator<KeyValuePair<TKey, TValue>> _enumerator;

        public DictionaryEnumerator(IEnumerator<KeyValuePair<TKey, TValue>> enumerator)
        {
            _enumerator = enumerator;
        }

        #region IDictionaryEnumerator Members

        public object Current
        {
            // Current is the boxed DictionaryEntry, the same value as Entry.
            get { return Entry; }
        }

        public DictionaryEntry Entry
        {
            // Builds a fresh DictionaryEntry on each read; value-type keys and values are boxed.
            get { return new DictionaryEntry(Key, Value); }
        }

        public object Key
        {
            get { return _enumerator.Current.Key; }
        }

        public object Value
        {
            get { return _enumerator.Current.Value; }
        }

        public bool MoveNext()
        {
            return _enumerator.MoveNext();
        }

        public void Reset()
        {
            // Iterator-based enumerators throw NotSupportedException from Reset.
            _enumerator.Reset();
        }

        #endregion
    }
}
