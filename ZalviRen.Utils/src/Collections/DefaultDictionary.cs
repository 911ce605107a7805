/*
 * Wraps a Dictionary<TKey, TValue> so that reading a missing key through the indexer supplies a
 * value instead of throwing. GetInternal picks the value from the per-key DefaultRetriever first,
 * then the parameterless DefaultGenerator, then the fixed DefaultValue. Values from the retriever
 * or generator are stored; DefaultValue is returned without storing. Most other members pass
 * straight to the inner dictionary, and only the indexers, Add, Touch and Update go through
 * GetInternal or SetInternal.
 */
#region Using Directives

using System;
using System.Collections;
using System.Collections.Generic;

#endregion

namespace ZalviRen.Utils.Collections
{
    public class DefaultDictionary<TKey, TValue> : IDictionary<TKey, TValue>, IDictionary
    {
        private readonly Dictionary<TKey, TValue> _dict;

        /// <summary>
        /// The retriever and generator are set by the one-argument constructors or by the
        /// properties below; GetInternal checks them in that order.
        /// </summary>
        private Func<TKey, TValue> _defaultRetr;
        private Generator<TValue> _defaultGen;
        private TValue _defaultVal;

        #region Constructors

        /// <summary>
        /// Leaves all three default sources unset, so a missing key reads as default(TValue) and is
        /// not stored.
        /// </summary>
        public DefaultDictionary()
        {
            _dict = new Dictionary<TKey, TValue>();
        }

        public DefaultDictionary(Generator<TValue> defaultFn)
            : this()
        {
            _defaultGen = defaultFn;
        }

        public DefaultDictionary(Func<TKey, TValue> defaultFn)
            : this()
        {
            _defaultRetr = defaultFn;
        }

        public DefaultDictionary(int capacity)
        {
            _dict = new Dictionary<TKey, TValue>(capacity);
        }

        public DefaultDictionary(IEqualityComparer<TKey> comparer)
        {
            _dict = new Dictionary<TKey, TValue>(comparer);
        }

        public DefaultDictionary(int capacity, IEqualityComparer<TKey> comparer)
        {
            _dict = new Dictionary<TKey, TValue>(capacity, comparer);
        }

        public DefaultDictionary(IDictionary<TKey, TValue> dictionary)
        {
            _dict = new Dictionary<TKey, TValue>(dictionary);
        }

        public DefaultDictionary(IDictionary<TKey, TValue> dictionary, IEqualityComparer<TKey> comparer)
        {
            _dict = new Dictionary<TKey, TValue>(dictionary, comparer);
        }

        #endregion


        /// <summary>
        /// Each setter clears the lower-priority or competing sources: the retriever clears the
        /// generator, the generator clears the retriever, and DefaultValue clears both. Setting
        /// DefaultRetriever to null afterwards therefore falls back to DefaultValue, not to a
        /// previous generator.
        /// </summary>
        public Func<TKey, TValue> DefaultRetriever
        {
            get { return _defaultRetr; }
            set { _defaultRetr = value; _defaultGen = null; }
        }
        public Generator<TValue> DefaultGenerator
        {
            get { return _defaultGen; }
            set { _defaultGen = value; _defaultRetr = null; }
        }
        public TValue DefaultValue
        {
            get { return _defaultVal; }
            set { _defaultVal = value; _defaultGen = null; _defaultRetr = null; }
        }


        #region IDictionary<TKey,TValue> Members

        #region IDictionary<TKey,TValue> Explicit Implementations

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return _dict.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Clear()
        {
            _dict.Clear();
        }

        /// <summary>
        /// Goes to the inner dictionary, so unlike Add(key, value) a duplicate key throws here.
        /// </summary>
        void ICollection<KeyValuePair<TKey, TValue>>.Add(KeyValuePair<TKey, TValue> item)
        {
            ((ICollection<KeyValuePair<TKey, TValue>>)_dict).Add(item);
        }

        bool ICollection<KeyValuePair<TKey, TValue>>.Contains(KeyValuePair<TKey, TValue> item)
        {
            return ((ICollection<KeyValuePair<TKey, TValue>>)_dict).Contains(item);
        }

        void ICollection<KeyValuePair<TKey, TValue>>.CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            ((ICollection<KeyValuePair<TKey, TValue>>)_dict).CopyTo(array, arrayIndex);
        }

        bool ICollection<KeyValuePair<TKey, TValue>>.Remove(KeyValuePair<TKey, TValue> item)
        {
            return ((ICollection<KeyValuePair<TKey, TValue>>)_dict).Remove(item);
        }

        bool ICollection<KeyValuePair<TKey, TValue>>.IsReadOnly
        {
            get { return ((ICollection<KeyValuePair<TKey, TValue>>)_dict).IsReadOnly; }
        }

        #endregion

        public int Count
        {
            get { return _dict.Count; }
        }

        /// <summary>
        /// Checks only stored entries; it never triggers a default.
        /// </summary>
        public bool ContainsKey(TKey key)
        {
            return _dict.ContainsKey(key);
        }

        /// <summary>
        /// Routes through the indexer, so an existing key is overwritten instead of throwing as
        /// Dictionary.Add would.
        /// </summary>
        public void Add(TKey key, TValue value)
        {
            this[key] = value;
        }

        public bool Remove(TKey key)
        {
            return _dict.Remove(key);
        }

        /// <summary>
        /// Reads only stored entries; a missing key yields false and default(TValue), with no
        /// default source consulted.
        /// </summary>
        public bool TryGetValue(TKey key, out TValue value)
        {
            return _dict.TryGetValue(key, out value);
        }

        public ICollection<TKey> Keys
        {
            get { return _dict.Keys; }
        }

        public ICollection<TValue> Values
        {
            get { return _dict.Values; }
        }

        /// <summary>
        /// Reading a missing key can add an entry and grow Count when a retriever or generator is
        /// set.
        /// </summary>
        public TValue this[TKey key]
        {
            get { return GetInternal(key); }
            set { SetInternal(key, value); }
        }

        #endregion


        #region IDictionary Members

        #region IDictionary Explicit Implementations

        void ICollection.CopyTo(Array array, int index)
        {
            ((ICollection)_dict).CopyTo(array, index);
        }

        int ICollection.Count
        {
            get { return ((ICollection)_dict).Count; }
        }

        bool ICollection.IsSynchronized
        {
            get { return ((ICollection)_dict).IsSynchronized; }
        }

        object ICollection.SyncRoot
        {
            get { return ((ICollection)_dict).SyncRoot; }
        }

        void IDictionary.Add(object key, object value)
        {
            ((IDictionary)this)[key] = value;
        }

        void IDictionary.Clear()
        {
            ((IDictionary)_dict).Clear();
        }

        bool IDictionary.Contains(object key)
        {
            return ((IDictionary)_dict).Contains(key);
        }

        IDictionaryEnumerator IDictionary.GetEnumerator()
        {
            return ((IDictionary)_dict).GetEnumerator();
        }

        bool IDictionary.IsFixedSize
        {
            get { return ((IDictionary)_dict).IsFixedSize; }
        }

        bool IDictionary.IsReadOnly
        {
            get { return ((IDictionary)_dict).IsReadOnly; }
        }

        ICollection IDictionary.Keys
        {
            get { return ((IDictionary)_dict).Keys; }
        }

        void IDictionary.Remove(object key)
        {
            ((IDictionary)_dict).Remove(key);
        }

        ICollection IDictionary.Values
        {
            get { return ((IDictionary)_dict).Values; }
        }

        /// <summary>
        /// The key and value are cast, so an object of the wrong type throws InvalidCastException.
        /// </summary>
        object IDictionary.this[object key]
        {
            get { return GetInternal((TKey)key); }
            set { this[ (TKey)key ] = (TValue)value; }
        }

        #endregion

        /// <summary>
        /// For example, with a retriever k =&gt; k.Length on string keys, reading "abc" calls it
        /// once, stores 3 and returns it; a second read finds the stored 3 and skips the retriever.
        /// With only DefaultValue set, the read returns it and Count stays unchanged.
        /// </summary>
        private TValue GetInternal(TKey key)
        {
            if (ContainsKey(key))
                return _dict[key];

            TValue retval;

            if (DefaultRetriever != null)
            {
                retval = _defaultRetr(key);
                _dict.Add(key, retval);
            }
            else if (DefaultGenerator != null)
            {
                retval = _defaultGen();
                _dict.Add(key, retval);
            }
            else
            {
                retval = DefaultValue;
            }

            return retval;
        }

        /// <summary>
        /// Makes the key present either way: with a retriever or generator GetInternal already
        /// stored the value and the set rewrites it, while with only DefaultValue the set is what
        /// stores it.
        /// </summary>
        public void Touch(TKey key)
        {
            this[key] = GetInternal(key);
        }

        /// <summary>
        /// Updates an existing entry or adds a new one, so it never throws on a duplicate.
        /// </summary>
        private void SetInternal(TKey key, TValue value)
        {
            if (ContainsKey(key))
                _dict[key] = value;
            else
                _dict.Add(key, value);
        }

        #endregion

        #region List-methods

        /// <summary>
        /// Read-only lookup with a caller-supplied fallback; it never consults or stores the
        /// default sources.
        /// </summary>
        public TValue this[TKey key, TValue @default]
        {
            get { return _dict.ContainsKey(key) ? _dict[key] : @default; }
        }

        /// <summary>
        /// Writes through the indexer, so keys in source replace existing values.
        /// </summary>
        public void Update(IDictionary<TKey, TValue> source)
        {
            foreach (var kv in source)
                this[kv.Key] = kv.Value;
        }

        /// <summary>
        /// Uses the inner indexer, so a missing key throws KeyNotFoundException rather than
        /// producing a default.
        /// </summary>
        public TValue Pop(TKey key)
        {
            var retval = _dict[key];
            _dict.Remove(key);
            return retval;
        }

        public TValue Pop(TKey key, TValue @default)
        {
            return (!ContainsKey(key)) ? @default : Pop(key);
        }

        /// <summary>
        /// Keys are collected first and removed afterwards, because removing from a Dictionary
        /// while enumerating it invalidates the enumerator. Returns the number of entries removed.
        /// </summary>
        public int RemoveAll(Predicate<KeyValuePair<TKey, TValue>> match)
        {
            var keysToRemove = new List<TKey>();

            foreach (var kv in this)
                if (match(kv)) keysToRemove.Add(kv.Key);

            foreach (var key in keysToRemove)
                Remove(key);

            return keysToRemove.Count;
        }

        /// <summary>
        /// All new values are computed before any is written back, so convert always sees the
        /// original pairs; keys and Count stay the same.
        /// </summary>
        public void ReplaceValues(Func<KeyValuePair<TKey, TValue>, TValue> convert)
        {
            var temp = new Dictionary<TKey, TValue>();

            foreach (var kv in this)
                temp.Add(kv.Key, convert(kv));

            Update(temp);
        }

        public bool Exists(Predicate<KeyValuePair<TKey, TValue>> match)
        {
            foreach (var kv in this)
                if (match(kv)) return true;

            return false;
        }

        /// <summary>
        /// Copies entries only: the result uses the default key comparer and has no retriever,
        /// generator or DefaultValue.
        /// </summary>
        public DefaultDictionary<TKey, TValue> Clone()
        {
            return new DefaultDictionary<TKey, TValue>(this);
        }

        /// <summary>
        /// Returns default(TKey) when nothing matches, which cannot be told apart from a match
        /// whose key equals default(TKey).
        /// </summary>
        public TKey FindKey(Predicate<KeyValuePair<TKey, TValue>> match)
        {
            foreach (var kv in this)
                if (match(kv)) return kv.Key;

            return default(TKey);
        }

        /// <summary>
        /// As with FindKey, default(TValue) is returned both for no match and for a matching
        /// default value.
        /// </summary>
        public TValue FindValue(Predicate<KeyValuePair<TKey, TValue>> match)
        {
            foreach (var kv in this)
                if (match(kv)) return kv.Value;

            return default(TValue);
        }

        public List<TKey> FindAllKeys(Predicate<KeyValuePair<TKey, TValue>> match)
        {
            var retval = new List<TKey>();

            foreach (var kv in this)
                if (match(kv)) retval.Add(kv.Key);

            return retval;
        }

        public List<TValue> FindAllValues(Predicate<KeyValuePair<TKey, TValue>> match)
        {
            var retval = new List<TValue>();

            foreach (var kv in this)
                if (match(kv)) retval.Add(kv.Value);

            return retval;
        }

        /// <summary>
        /// Enumerates the inner dictionary directly, so an action that adds entries, including by
        /// reading a missing key through the indexer with a retriever or generator set, breaks the
        /// enumeration.
        /// </summary>
        public void ForEach(Action<KeyValuePair<TKey, TValue>> action)
        {
            foreach (var kv in _dict)
                action(kv);
        }

        public void ForEachKey(Action<TKey> action)
        {
            foreach (var key in _dict.Keys)
                action(key);
        }

        public void ForEachValue(Action<TValue> action)
        {
            foreach (var value in _dict.Values)
                action(value);
        }

        /// <summary>
        /// Fills slot i of both Keys and Values from the same pair, so equal indexes pair up in the
        /// dictionary's enumeration order.
        /// </summary>
        public KeyValueCollection<TKey, TValue> ToArrays()
        {
            var i = 0;
            var retval = new KeyValueCollection<TKey, TValue>(Count);

            foreach (var kv in this)
            {
                retval.Keys[i] = kv.Key;
                retval.Values[i] = kv.Value;
                i++;
            }

            return retval;
        }

        #endregion
    }
}
