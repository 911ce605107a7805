namespace ZalviRen.WRC.Core
{
    using ZalviRen.Utils.Bits;
    using ZalviRen.Utils.Collections;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Primary class of messages passed through the Mesh network layer
    /// </summary>
    public abstract class BaseImmutablePdu : IList<byte>
    {
        /// <summary>
        /// Gets the packet bytes.
        /// </summary>
        /// <value>
        /// The packet bytes.
        /// </value>
        protected List<byte> PacketBytes { get; private set; } = new List<byte>();

        /// <summary>
        /// Gets the number of elements in the collection.
        /// </summary>
        /// <value>
        /// The count.
        /// </value>
        public int Count => PacketBytes.Count();

        /// <summary>
        /// Gets a value indicating whether this instance is read only.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is read only; otherwise, <c>false</c>.
        /// </value>
        public bool IsReadOnly => true;

        /// <summary>
        /// Gets or sets the element at the specified index.
        /// </summary>
        /// <value>
        /// The element at the specified index.
        /// </value>
        /// <param name="index">The index.</param>
        /// <returns></returns>
        public byte this[int index]
        {
            // PacketBytes is the only storage; every accessor and the IList view read from it.
            get { return PacketBytes[index]; }
            // The PDU is immutable once built, so every mutating IList member throws.
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Gets the int.
        /// </summary>
        /// <param name="offset">The offset.</param>
        /// <param name="length">The length.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentException">The offset and length cannot exceed the length of the payload</exception>
        /// <exception cref="System.ArgumentException">The length must be between 1 and 4</exception>
        protected int GetInt32(int offset, int length = 1)
        {
            // Checked before the length rule, so an oversized length past the end reports the
            // range error first.
            if (offset + length > Count)
            {
                throw new ArgumentException("The offset and length cannot exceed the length of the payload");
            }

            // Capped at 4 bytes because the result must fit a 32-bit value; for example, offset 2
            // and length 3 read three bytes.
            if ((length <= 0) || (length > 4))
            {
                throw new ArgumentException("The length must be between 1 and 4");
            }

            // A 4-byte value at or above 0x80000000 wraps negative in this cast to int.
            return (int)BitHelper.BytesToUInt32(PacketBytes.Skip(offset).Take(length).ToArray());
        }

        #region ICollection<byte> Members
        /// <summary>
        /// Gets a value indicating whether this instance is read only.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is read only; otherwise, <c>false</c>.
        /// </value>
        bool ICollection<byte>.IsReadOnly => true;

        /// <summary>
        /// Transforms this instance into human readable format.
        /// </summary>
        /// <returns>
        /// A <see cref="string" /> that represents this instance.
        /// </returns>
        public override string ToString() => BitHelper.BytesToHex(PacketBytes.ToArray());
        #endregion

        #region ICollection<byte> Members
        /// <summary>
        /// Determines the index of a specific item in the <see cref="T:System.Collections.Generic.IList`1" />.
        /// </summary>
        /// <param name="item">The object to locate in the <see cref="T:System.Collections.Generic.IList`1" />.</param>
        /// <returns>
        /// The index of <paramref name="item" /> if found in the list; otherwise, -1.
        /// </returns>
        public int IndexOf(byte item) => CollectionHelper.IndexOf(PacketBytes, item);

        /// <summary>
        /// Inserts an item to the <see cref="T:System.Collections.Generic.IList`1" /> at the specified index.
        /// </summary>
        /// <param name="index">The zero-based index at which <paramref name="item" /> should be inserted.</param>
        /// <param name="item">The object to insert into the <see cref="T:System.Collections.Generic.IList`1" />.</param>
        /// <exception cref="System.NotSupportedException"></exception>
        public void Insert(int index, byte item) => throw new NotSupportedException();

        /// <summary>
        /// Removes the <see cref="T:System.Collections.Generic.IList`1" /> item at the specified index.
        /// </summary>
        /// <param name="index">The zero-based index of the item to remove.</param>
        /// <exception cref="System.NotSupportedException"></exception>
        public void RemoveAt(int index) => throw new NotSupportedException();

        /// <summary>
        /// Adds an item to the <see cref="T:System.Collections.Generic.ICollection`1" />.
        /// </summary>
        /// <param name="item">The object to add to the <see cref="T:System.Collections.Generic.ICollection`1" />.</param>
        /// <exception cref="System.NotSupportedException"></exception>
        public void Add(byte item) => throw new NotSupportedException();

        /// <summary>
        /// Removes all items from the <see cref="T:System.Collections.Generic.ICollection`1" />.
        /// </summary>
        /// <exception cref="System.NotSupportedException"></exception>
        public void Clear() => throw new NotSupportedException();

        /// <summary>
        /// Determines whether the <see cref="T:System.Collections.Generic.ICollection`1" /> contains a specific value.
        /// </summary>
        /// <param name="item">The object to locate in the <see cref="T:System.Collections.Generic.ICollection`1" />.</param>
        /// <returns>
        /// true if <paramref name="item" /> is found in the <see cref="T:System.Collections.Generic.ICollection`1" />; otherwise, false.
        /// </returns>
        public bool Contains(byte item) => this.IndexOf(item) >= 0;

        /// <summary>
        /// Copies to.
        /// </summary>
        /// <param name="array">The array.</param>
        /// <param name="arrayIndex">Index of the array.</param>
        public void CopyTo(byte[] array, int arrayIndex) => Buffer.BlockCopy(PacketBytes.ToArray(), 0, array, arrayIndex, PacketBytes.Count());
        
        /// <summary>
        /// Removes the first occurrence of a specific object from the <see cref="T:System.Collections.Generic.ICollection`1" />.
        /// </summary>
        /// <param name="item">The object to remove from the <see cref="T:System.Collections.Generic.ICollection`1" />.</param>
        /// <returns>
        /// true if <paramref name="item" /> was successfully removed from the <see cref="T:System.Collections.Generic.ICollection`1" />; otherwise, false. This method also returns false if <paramref name="item" /> is not found in the original <see cref="T:System.Collections.Generic.ICollection`1" />.
        /// </returns>
        /// <exception cref="System.NotSupportedException"></exception>
        public bool Remove(byte item) => throw new NotSupportedException();
       
        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>
        /// A <see cref="T:System.Collections.Generic.IEnumerator`1" /> that can be used to iterate through the collection.
        /// </returns>
        public IEnumerator<byte> GetEnumerator()
        {
            // Yields over the live list, so a subclass that changes PacketBytes during enumeration
            // makes the enumerator throw.
            foreach (byte item in PacketBytes)
            {
                yield return item;
            }
        }

        /// <summary>
        /// Returns an enumerator that iterates through a collection.
        /// </summary>
        /// <returns>
        /// An <see cref="T:System.Collections.IEnumerator" /> object that can be used to iterate through the collection.
        /// </returns>
        IEnumerator IEnumerable.GetEnumerator() => PacketBytes.GetEnumerator();
        #endregion

        /// <summary>
        /// Gets the bytes.
        /// </summary>
        /// <param name="offset">The offset.</param>
        /// <param name="length">The length.</param>
        /// <returns></returns>
        public byte[] GetBytes(int offset, int length) => PacketBytes.Skip(offset).Take(length).ToArray();

        /// <summary>
        /// Gets the bytes.
        /// </summary>
        /// <returns></returns>
        public byte[] GetBytes() => PacketBytes.ToArray();

        /// <summary>
        /// Gets the hexadecimal.
        /// </summary>
        /// <param name="offset">The offset.</param>
        /// <param name="length">The length.</param>
        /// <returns></returns>
        public string GetHex(int offset, int length) => BitHelper.BytesToHex(this.GetBytes(offset, length));
    }
}
