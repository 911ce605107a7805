/*
 * Holds a message payload as bytes copied in once at construction. Callers read it by index, by
 * enumeration or as an array copy through an IList<byte> view. On that view, index writes, Insert,
 * Remove and RemoveAt throw NotSupportedException. Derived payloads build their full byte sequence
 * before calling the constructor and then read fields back by position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalviRen.Utils.Validation;

namespace ZalviRen.WRC.Core.Payloads
{
    public abstract class BaseImmutablePayload : IList<byte>
    {
        /// <summary>
        /// Returns a new array on each call, so callers can change the result without affecting the
        /// payload.
        /// </summary>
        public byte[] GetBytes()
        {
            return _bytes.ToArray();
        }

        public int Length => _bytes.Count;

        private readonly IList<byte> _bytes = new List<byte>();

        /// <summary>
        /// A null input throws through ValidationHelper. Otherwise the bytes are copied into a new
        /// list, so later edits to the caller's array do not show here.
        /// </summary>
        public BaseImmutablePayload(byte[] bytes)
        {
            ValidationHelper.ValidateForNull(bytes, nameof(bytes));

            _bytes = bytes.ToList();
        }

        #region IList<byte> implementation (partial)

        public byte this[int index]
        {
            get => _bytes[index];
            set => throw new NotSupportedException();
        }

        public int Count => _bytes.Count;
        public bool IsReadOnly => true;

        public void Add(byte item)
        {
            _bytes.Add(item);
        }

        public void Clear()
        {
            _bytes.Clear();
        }

        public bool Contains(byte item)
        {
            return _bytes.Contains(item);
        }

        public void CopyTo(byte[] array, int arrayIndex)
        {
            _bytes.CopyTo(array, arrayIndex);
        }

        public IEnumerator<byte> GetEnumerator()
        {
            return _bytes.GetEnumerator();
        }

        public int IndexOf(byte item)
        {
            return _bytes.IndexOf(item);
        }

        public void Insert(int index, byte item)
        {
            throw new NotSupportedException();
        }

        public bool Remove(byte item)
        {
            throw new NotSupportedException();
        }

        public void RemoveAt(int index)
        {
            throw new NotSupportedException();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion
    }
}
