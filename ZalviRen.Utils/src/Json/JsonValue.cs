/*
 * Base type for an in-memory JSON tree, with implicit conversions between JsonValue and strings,
 * numbers and booleans that downcast to the JsonString, JsonNumber or JsonBoolean subtype. The
 * indexers, Add, ContainsKey, Remove, Count and Clear reach array or object behaviour by casting
 * the instance to IList or IDictionary, so each works only on a subtype implementing that
 * interface. CompareTo gives one order across all subtypes, and Clone copies by serializing to
 * text and parsing it back.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ZalviRen.Utils.Json
{
    public abstract class JsonValue : IComparable<JsonValue>
    {
        public abstract void Serialize(StringBuilder sb);

        public string Serialize()
        {
            var sb = new StringBuilder();
            Serialize(sb);
            return sb.ToString();
        }

        public static implicit operator JsonValue(String o)
        {
            return (JsonString)o;
        }

        /// <summary>
        /// Reading a value out is a plain downcast, so converting a value of another subtype throws
        /// InvalidCastException before the subtype's own conversion runs.
        /// </summary>
        public static implicit operator String(JsonValue o)
        {
            return (JsonString)o;
        }

        public static implicit operator JsonValue(Int16 o)
        {
            return (JsonNumber)o;
        }

        public static implicit operator JsonValue(Int32 o)
        {
            return (JsonNumber)o;
        }

        public static implicit operator JsonValue(Int64 o)
        {
            return (JsonNumber)o;
        }

        public static implicit operator JsonValue(Double o)
        {
            return (JsonNumber)o;
        }

        public static implicit operator JsonValue(Single o)
        {
            return (JsonNumber)o;
        }

        /// <summary>
        /// The numeric reads all pass through JsonNumber, whose own conversions decide how a value
        /// that does not fit the target type, such as a fraction read as Int16, is handled.
        /// </summary>
        public static implicit operator Int16(JsonValue o)
        {
            return (JsonNumber)o;
        }

        public static implicit operator Int32(JsonValue o)
        {
            return (JsonNumber)o;
        }

        public static implicit operator Int64(JsonValue o)
        {
            return (JsonNumber)o;
        }

        public static implicit operator Double(JsonValue o)
        {
            return (JsonNumber)o;
        }

        public static implicit operator Single(JsonValue o)
        {
            return (JsonNumber)o;
        }

        public static implicit operator JsonValue(Boolean o)
        {
            return (JsonBoolean)o;
        }

        public static implicit operator Boolean(JsonValue o)
        {
            return (JsonBoolean)o;
        }

        /// <summary>
        /// The positional indexer and Add apply only to a value implementing
        /// IList&lt;JsonValue&gt;; on any other subtype the cast throws InvalidCastException.
        /// </summary>
        public JsonValue this[Int32 index]
        {
            get
            {
                return ((IList<JsonValue>)this)[index];
            }
            set
            {
                ((IList<JsonValue>)this)[index] = value;
            }
        }

        public void Add(JsonValue item)
        {
            ((IList<JsonValue>)this).Add(item);
        }

        /// <summary>
        /// Key access likewise requires the instance to implement IDictionary&lt;string,
        /// JsonValue&gt;.
        /// </summary>
        public JsonValue this[String key]
        {
            get
            {
                return ((IDictionary<string, JsonValue>)this)[key];
            }
            set
            {
                ((IDictionary<string, JsonValue>)this)[key] = value;
            }
        }

        public bool ContainsKey(string key)
        {
            return ((IDictionary<string, JsonValue>)this).ContainsKey(key);
        }

        public bool Remove(string key)
        {
            return ((IDictionary<string, JsonValue>)this).Remove(key);
        }

        public int CompareTo(JsonValue other)
        {
            // A null other sorts first, so this value compares as greater.
            if (other == null)
                return 1;

            // Subtypes are matched exactly, and values of different subtypes are ordered by
            // their type names.
            if (GetType() != other.GetType())
                return string.CompareOrdinal(GetType().FullName, other.GetType().FullName);

            // Each branch tests the exact runtime type, so a class derived from one of the five
            // subtypes matches none of them and reaches the exception below.
            if (GetType() == typeof(JsonString))
                return ((JsonString)this).CompareTo((string)(JsonString)other);

            if (GetType() == typeof(JsonNumber))
                return ((JsonNumber)this).CompareTo((JsonNumber)other);

            if (GetType() == typeof(JsonBoolean))
                return ((JsonBoolean)this).CompareTo((JsonBoolean)other);

            if (GetType() == typeof(JsonArray))
                return ((JsonArray)this).CompareTo((JsonArray)other);

            if (GetType() == typeof(JsonObject))
                return ((JsonObject)this).CompareTo((JsonObject)other);

            throw new Exception("Unexpected Subtype");
        }

        public int Count
        {
            // Anything that is not a list is treated as a dictionary, so Count on a subtype
            // implementing neither interface throws at the second cast.
            get
            {
                if (this is IList<JsonValue>)
                    return ((IList<JsonValue>)this).Count;
                else
                    return ((IDictionary<string, JsonValue>)this).Count;
            }
        }

        public void Clear()
        {
            if (this is IList<JsonValue>)
                ((IList<JsonValue>)this).Clear();
            else
                ((IDictionary<string, JsonValue>)this).Clear();
        }

        /// <summary>
        /// The text round trip yields a fresh tree built by the parser, provided JsonParser.Parse
        /// accepts whatever Serialize writes.
        /// </summary>
        public JsonValue Clone()
        {
            return JsonParser.Parse(Serialize());
        }
    }
}
