/*
 * Wraps a bool as a JSON value written as true or false, with implicit conversions both ways and
 * an ordering where false sorts before true.
 */
namespace ZalviRen.Utils.Json
{
	public class JsonBoolean: JsonValue, System.IComparable<JsonBoolean>, System.IComparable<bool>
    {
        public JsonBoolean() {}

		public JsonBoolean(bool value)
		{
			Value = value;
		}

		public bool Value { get; private set; }

		public override void Serialize(System.Text.StringBuilder sb)
		{
			sb.Append(Value ? "true" : "false");
		}

	    public override string ToString()
	    {
			return Serialize();
		}

		public static implicit operator JsonBoolean(bool o)
		{
			return new JsonBoolean(o);
		}

		public static implicit operator bool(JsonBoolean o)
		{
			// A null JsonBoolean converts to false, so CompareTo(null) compares against false.
			return o != null && o.Value;
		}

		public int CompareTo(JsonBoolean other)
		{
			return CompareTo((bool)other);
		}

		public int CompareTo(bool other)
		{
			return Value.CompareTo(other);
		}
	}
}
