// Stand-in for the Java API (Java.Util.UUID), not Android: a UUID that compares by value, like java.util.UUID.
using System;

namespace Java.Util
{
    /// <summary>
    /// Two UUIDs with the same value are equal and hash alike, so they can key dictionaries.
    /// </summary>
    public sealed class UUID : Java.Lang.Object
    {
        private readonly Guid _value;

        private UUID(Guid value)
        {
            _value = value;
        }

        /// <summary>
        /// Parses the hyphenated text form, e.g. "00002902-0000-1000-8000-00805f9b34fb".
        /// </summary>
        public static UUID FromString(string name)
        {
            return new UUID(Guid.Parse(name));
        }

        public override bool Equals(object obj)
        {
            return obj is UUID other && other._value == _value;
        }

        public override int GetHashCode()
        {
            return _value.GetHashCode();
        }

        /// <summary>
        /// The lower-case hyphenated form, as java.util.UUID.toString gives it.
        /// </summary>
        public override string ToString()
        {
            return _value.ToString("d");
        }
    }
}
