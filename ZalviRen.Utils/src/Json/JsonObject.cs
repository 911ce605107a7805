/*
 * Represents a JSON object as a string-keyed map of JsonValue entries held in a DefaultDictionary.
 * Serialize writes the entries as key:value pairs in the dictionary's enumeration order. It
 * escapes each key by passing it through JsonString and writes null values as the literal null.
 * Most IDictionary and ICollection members are explicit and forward straight to the dictionary,
 * while Add, TryGetValue, Keys and Values are public. Ordering against another object or
 * dictionary is handed to CollectionHelper.CompareDictionaries.
 */
using System;
using System.Linq;
using System.Text;
using ZalviRen.Utils.Collections;
using System.Collections.Generic;

namespace ZalviRen.Utils.Json
{
	public class JsonObject : JsonValue, IDictionary<string, JsonValue>, IComparable<JsonObject>, IComparable<IDictionary<string, JsonValue>>
	{
        readonly DefaultDictionary<string, JsonValue> _dict = new DefaultDictionary<string, JsonValue>();


        public JsonObject() {}


	    public override void Serialize(StringBuilder sb)
		{
			sb.Append("{");

			// The flag turns true after the first entry, so commas go only between entries: keys a
			// and b holding 1 and null give {"a":1,"b":null}.
			var isFirst = false;
			foreach (var item in this)
			{
				if (isFirst)
				{
					sb.Append(",");
				}

				// Building a JsonString applies its escaping, so a key containing a quote or a
				// newline stays valid JSON.
				new JsonString(item.Key).Serialize(sb);

				sb.Append(":");

				if (item.Value == null)
				{
					sb.Append("null");
				}
				else
				{
					item.Value.Serialize(sb);
				}

				isFirst = true;
			}

			sb.Append("}");
		}

		public override string ToString()
		{
			return Serialize();
		}

		public System.Collections.Generic.IEnumerator<System.Collections.Generic.KeyValuePair<string, JsonValue>> GetEnumerator()
		{
			return _dict.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		void System.Collections.Generic.ICollection<System.Collections.Generic.KeyValuePair<string, JsonValue>>.Clear()
		{
			_dict.Clear();
		}

		/// <summary>
		/// The cast reaches the dictionary's ICollection members, which treat each key/value pair
		/// as a single item.
		/// </summary>
		void System.Collections.Generic.ICollection<System.Collections.Generic.KeyValuePair<string, JsonValue>>.Add(System.Collections.Generic.KeyValuePair<string, JsonValue> item)
		{
			((ICollection<KeyValuePair<string, JsonValue>>)_dict).Add(item);
		}

		bool System.Collections.Generic.ICollection<System.Collections.Generic.KeyValuePair<string, JsonValue>>.Contains(System.Collections.Generic.KeyValuePair<string, JsonValue> item)
		{
			return ((ICollection<KeyValuePair<string, JsonValue>>)_dict).Contains(item);
		}

		void System.Collections.Generic.ICollection<System.Collections.Generic.KeyValuePair<string, JsonValue>>.CopyTo(System.Collections.Generic.KeyValuePair<string, JsonValue>[] array, int arrayIndex)
		{
			((ICollection<KeyValuePair<string, JsonValue>>)_dict).CopyTo(array, arrayIndex);
		}

		bool System.Collections.Generic.ICollection<System.Collections.Generic.KeyValuePair<string, JsonValue>>.Remove(System.Collections.Generic.KeyValuePair<string, JsonValue> item)
		{
			return ((ICollection<KeyValuePair<string, JsonValue>>)_dict).Remove(item);
		}

		bool System.Collections.Generic.ICollection<System.Collections.Generic.KeyValuePair<string, JsonValue>>.IsReadOnly
		{
			get { return ((ICollection<KeyValuePair<string, JsonValue>>)_dict).IsReadOnly; }
		}

		int System.Collections.Generic.ICollection<System.Collections.Generic.KeyValuePair<string, JsonValue>>.Count
		{
			get { return _dict.Count; }
		}

		bool System.Collections.Generic.IDictionary<string, JsonValue>.ContainsKey(string key)
		{
			return _dict.ContainsKey(key);
		}

		public void Add(string key, JsonValue value)
		{
			_dict.Add(key, value);
		}

		bool System.Collections.Generic.IDictionary<string, JsonValue>.Remove(string key)
		{
			return _dict.Remove(key);
		}

		public bool TryGetValue(string key, out JsonValue value)
		{
			return _dict.TryGetValue(key, out value);
		}

		/// <summary>
		/// The string indexer exists only as an explicit interface member, so reading or writing by
		/// key needs an IDictionary reference. What a missing key returns depends on
		/// DefaultDictionary.
		/// </summary>
		JsonValue System.Collections.Generic.IDictionary<string, JsonValue>.this[string key]
		{
			get { return _dict[key]; }
			set { _dict[key] = value; }
		}

		public System.Collections.Generic.ICollection<string> Keys
		{
			get { return _dict.Keys; }
		}

		public System.Collections.Generic.ICollection<JsonValue> Values
		{
			get { return _dict.Values; }
		}

		public int CompareTo(JsonObject other)
		{
			return CompareTo((IDictionary<string, JsonValue>)other);
		}

		public int CompareTo(IDictionary<string, JsonValue> other)
		{
			return CollectionHelper.CompareDictionaries(this, other);
		}
	}
}
