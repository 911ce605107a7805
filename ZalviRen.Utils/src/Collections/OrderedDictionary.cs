/*
 * Acts as a dictionary that keeps insertion order, backed by one KeyedCollection of key/value
 * pairs keyed by each pair's Key. Keyed operations use the collection's key lookup, and positional
 * ones (Insert, RemoveAt, the IList indexer) act on the same list, so both views always agree. The
 * non-generic IDictionary members cast their arguments to TKey and TValue and call the generic
 * ones. Keys and Values build new lists in insertion order, so later changes to the dictionary do
 * not show in them.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace ZalviRen.Utils.Collections
{
    // ReSharper disable UnusedMember.Global
    public class OrderedDictionary<TKey, TValue> : IDictionary<TKey, TValue>, IDictionary, IList<KeyValuePair<TKey, TValue>>
    {
        /// <summary>
        /// Because the key selector reads KeyValuePair.Key, adding a pair whose key is already
        /// present makes the base collection throw ArgumentException.
        /// </summary>
        readonly KeyedCollection<TKey, KeyValuePair<TKey, TValue>> _list = new KeyedCollection<TKey, KeyValuePair<TKey, TValue>>(kvp => kvp.Key);

        #region IDictionary<string,T> Members

        #region IDictionary Members

        public void Add(object key, object value)
        {
            Add((TKey)key, (TValue)value);
        }

        public bool Contains(object key)
        {
            return ContainsKey((TKey)key);
        }

        IDictionaryEnumerator IDictionary.GetEnumerator()
        {
            return new DictionaryEnumerator<TKey, TValue>(GetEnumerator());
        }

        public bool IsFixedSize
        {
            get { return false; }
        }

        object IDictionary.this[object key]
        {
            get { return this[(TKey)key]; }
            set { this[(TKey)key] = (TValue)value; }
        }

        public void Remove(object key)
        {
            Remove((TKey)key);
        }

        ICollection IDictionary.Keys
        {
            // The keys are copied into an array, so the caller gets a snapshot that does not
            // follow later changes.
            get { return new List<TKey> (Keys).ToArray(); }
        }

        ICollection IDictionary.Values
        {
            get { return new List<TValue> (Values).ToArray(); }
        }

        public void CopyTo(Array array, int index)
        {
            // Enumerates through the IDictionary view, so each object written is whatever
            // DictionaryEnumerator yields. Objects go into consecutive slots starting at index, so
            // array needs Count free slots from there.
            foreach (object entry in (IDictionary)this)
                array.SetValue(entry, index++);
        }

        #endregion IDictionary Members

        #region ICollection Members

        public object SyncRoot
        {
            get { return ((IList)_list).SyncRoot; }
        }

        public bool IsSynchronized
        {
            get { return ((IList) _list).IsSynchronized; }
        }

        #endregion ICollection Members

        #region IEnumerable Explicit Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable)_list).GetEnumerator();
        }

        #endregion IEnumerable Explicit Members

        #region IDictionary<string,T> Members

        public void Add(TKey key, TValue value)
        {
            // A duplicate key throws instead of overwriting; use the indexer to replace a value.
            _list.Add(new KeyValuePair<TKey, TValue>(key, value));
        }

        public void Add(KeyValuePair<TKey, TValue> item)
        {
            _list.Add(item);
        }

        /// <summary>
        /// This uses a Dictionary for efficient key lookup <see cref="KeyedCollection{T,TItem}"/>
        /// </summary>
        public bool ContainsKey(TKey key)
        {
            return _list.Contains(key);
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            value = default(TValue);
            // This takes two lookups, Contains and then the indexer. On a miss, value stays
            // default(TValue), for example 0 for int.
            bool hasValue = _list.Contains(key);

            if (hasValue)
            {
                value = _list[key].Value;
            }

            return hasValue;
        }

        public TValue this[TKey key]
        {
            get
            {
                // A missing key throws KeyNotFoundException from the base indexer rather than
                // returning a default.
                return _list[key].Value;
            }
            set
            {
                if (_list.Contains(key))
                {
                    // Replacing the pair at its current index keeps its position: with order a, b,
                    // c, setting this[b] = 5 leaves b second. IndexOf scans the list, so this
                    // costs time linear in Count.
                    _list[_list.IndexOf(_list[key])] = new KeyValuePair<TKey, TValue>(key, value);
                }
                else
                {
                    // A new key goes to the end of the order.
                    Add(key, value);
                }
            }
        }

        public ICollection<TKey> Keys
        {
            get
            {
                // Rebuilt on every call by walking all entries in order.
                List<TKey> list = new List<TKey>(_list.Count);

                foreach (KeyValuePair<TKey, TValue> kvp in _list)
                {
                    list.Add(kvp.Key);
                }

                return list;
            }
        }

        public ICollection<TValue> Values
        {
            get
            {
                List<TValue> list = new List<TValue>(_list.Count);

                foreach (KeyValuePair<TKey, TValue> kvp in _list)
                {
                    list.Add(kvp.Value);
                }

                return list;
            }
        }

        /// <summary>
        /// Removing an entry shifts every later entry down by one position.
        /// </summary>
        public bool Remove(TKey key)
        {
            return _list.Remove(key);
        }

        #endregion

        #region ICollection<KeyValuePair<TKey,TValue>> Members

        public bool IsReadOnly
        {
            get { return ((IList<KeyValuePair<TKey, TValue>>) _list).IsReadOnly; }
        }

        public void Clear()
        {
            _list.Clear();
        }

        public bool Contains(KeyValuePair<TKey, TValue> item)
        {
            // Pairs are compared with KeyValuePair's default struct equality, so both the key and
            // the value must match.
            return _list.Contains(item);
        }

        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            _list.CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get { return _list.Count; }
        }

        public bool Remove(KeyValuePair<TKey, TValue> item)
        {
            // Removes the entry only when both its key and its value equal the stored pair.
            return _list.Remove(item);
        }

        #endregion

        #region IEnumerable<KeyValuePair<TKey,TValue>> Members

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        #endregion

        #region IList<KeyValuePair<TKey,TValue>> Members

        public int IndexOf(KeyValuePair<TKey, TValue> item)
        {
            return _list.IndexOf(item);
        }

        public void Insert(int index, KeyValuePair<TKey, TValue> item)
        {
            // Places the pair at index in the order, shifting later entries up; its key must not
            // already be present.
            _list.Insert(index, item);
        }

        public void RemoveAt(int index)
        {
            _list.RemoveAt(index);
        }

        KeyValuePair<TKey, TValue> IList<KeyValuePair<TKey, TValue>>.this[int index]
        {
            get { return _list[index]; }
            // Replaces the pair at that position. If the new pair's key differs and already exists
            // elsewhere, the base collection throws ArgumentException.
            set { _list[index] = value; }
        }

        #endregion

        #endregion IDictionary<string,T> Members

        #region Extensions

        #region Not part of the System.Collections.Generic.IDictionary<TKey,TValue>

        public void Sort(Comparison<KeyValuePair<TKey, TValue>> comparison)
        {
            // Reorders the entries while keeping each key paired with its value;
            // KeyedCollection.Sort does the clear and re-add.
            _list.Sort(comparison);
        }

        public void Update(IDictionary<TKey, TValue> source)
        {
            foreach (KeyValuePair<TKey, TValue> kvp in source)
            {
                // Goes through the indexer, so an existing key keeps its position and takes the
                // new value, while new keys are appended in source's enumeration order.
                this[kvp.Key] = kvp.Value;
            }
        }

        #endregion Non-Standard Additions

        #endregion Extensions
    }
}
