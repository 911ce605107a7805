/*
 * Represents a JSON array as an ordered list of JsonValue items that can be edited through IList
 * and written out as JSON text. Serialize walks the items in list order and writes each one with
 * its own Serialize, so an element may be any JsonValue subtype. Null entries are written as the
 * literal null. Ordering against another array or list is handed to CollectionHelper.CompareLists.
 */
using System.Collections.Generic;
using System.Linq;
using ZalviRen.Utils.Collections;

namespace ZalviRen.Utils.Json
{
	public class JsonArray: JsonValue, IList<JsonValue>, System.IComparable<JsonArray>, System.IComparable<IList<JsonValue>>
	{
		private readonly System.Collections.Generic.List<JsonValue> _list = new System.Collections.Generic.List<JsonValue>();

        public JsonArray() {}

		public JsonArray(System.Collections.Generic.IEnumerable<JsonValue> items)
		{
			// Items are appended in enumeration order, and List.AddRange rejects a null sequence
			// with ArgumentNullException.
			AddRange(items);
		}

		public override void Serialize(System.Text.StringBuilder sb)
		{
			sb.Append("[");

			// Despite its name, the flag is false only before the first item, so a comma goes
			// before every item but the first: items 1, null, true give [1,null,true].
			var isFirst = false;
			foreach (var item in this)
			{
				if (isFirst)
				{
					sb.Append(",");
				}

				if (item == null)
				{
					sb.Append("null");
				}
				else
				{
					item.Serialize(sb);
				}

				isFirst = true;
			}

			sb.Append("]");
		}

		public override string ToString()
		{
			return Serialize();
		}

		public System.Collections.Generic.IEnumerator<JsonValue> GetEnumerator()
		{
			return _list.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		/// <summary>
		/// Add, Clear, Count and the indexer are explicit, so callers reach them only through an
		/// IList or ICollection reference.
		/// </summary>
		void System.Collections.Generic.ICollection<JsonValue>.Add(JsonValue item)
		{
			_list.Add(item);
		}

		void System.Collections.Generic.ICollection<JsonValue>.Clear()
		{
			_list.Clear();
		}

		public System.Boolean Contains(JsonValue item)
		{
			return _list.Contains(item);
		}

		public void CopyTo(JsonValue[] array, int arrayIndex)
		{
			_list.CopyTo(array, arrayIndex);
		}

		public System.Boolean Remove(JsonValue item)
		{
			return _list.Remove(item);
		}

		int System.Collections.Generic.ICollection<JsonValue>.Count
		{
			get { return _list.Count; }
		}

		bool System.Collections.Generic.ICollection<JsonValue>.IsReadOnly
		{
			get { return ((System.Collections.Generic.ICollection<JsonValue>) _list).IsReadOnly; }
		}

		public int IndexOf(JsonValue item)
		{
			return _list.IndexOf(item);
		}

		public void Insert(int index, JsonValue item)
		{
			_list.Insert(index, item);
		}

		public void RemoveAt(int index)
		{
			_list.RemoveAt(index);
		}

		JsonValue System.Collections.Generic.IList<JsonValue>.this[int index]
		{
			get { return _list[index]; }
			set { _list[index] = value; }
		}

		public int CompareTo(JsonArray other)
		{
			return CompareTo((IList<JsonValue>)other);
		}

		public int CompareTo(IList<JsonValue> other)
		{
			return CollectionHelper.CompareLists(this, other);
		}

		public void AddRange(System.Collections.Generic.IEnumerable<JsonValue> items)
		{
			_list.AddRange(items);
		}

		/// <summary>
		/// Passes each item, in list order, through converter into a new list and leaves the array
		/// unchanged.
		/// </summary>
		public System.Collections.Generic.List<TOutput> ConvertAll<TOutput>(System.Func<JsonValue, TOutput> converter)
		{
			return new System.Collections.Generic.List<TOutput>(_list.Select(converter));
		}
	}
}
