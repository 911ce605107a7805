/*
 * Holds a JSON number as text rather than as a parsed value, so Serialize writes back exactly the
 * digits it was given. The constructors and the internal Append calls build the text. The implicit
 * numeric conversions parse it on demand, and every CompareTo goes through the double conversion.
 */
namespace ZalviRen.Utils.Json
{
    public class JsonNumber: JsonValue, System.IComparable<JsonNumber>, System.IComparable<short>, System.IComparable<int>, System.IComparable<long>, System.IComparable<double>, System.IComparable<float>
    {
        /// <summary>
        /// The number's text starts empty. A JsonNumber left empty serializes as nothing, and every
        /// numeric conversion of it fails with FormatException.
        /// </summary>
        private readonly System.Text.StringBuilder _value = new System.Text.StringBuilder();

        public JsonNumber() { }

        public JsonNumber(short num)
        {
            Append(num.ToString());
        }
        public JsonNumber(int num)
        {
            Append(num.ToString());
        }
        public JsonNumber(long num)
        {
            Append(num.ToString());
        }
        /// <summary>
        /// Invariant culture keeps the decimal point as a dot, so 1.5 becomes the text 1.5 under
        /// any current culture.
        /// </summary>
        public JsonNumber(double num)
        {
            Append(num.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        public JsonNumber(float num)
        {
            Append(num.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Lets code in the same assembly build the text piece by piece; nothing here checks that
        /// the result is a valid number.
        /// </summary>
        internal void Append(string s)
        {
            _value.Append(s);
        }

        internal void Append(char c)
        {
            _value.Append(c);
        }

        public override void Serialize(System.Text.StringBuilder sb)
        {
            sb.Append(_value.ToString());
        }

        public override string ToString()
        {
            return Serialize();
        }

        public static implicit operator JsonNumber(short o)
        {
            return new JsonNumber(o);
        }
        public static implicit operator JsonNumber(int o)
        {
            return new JsonNumber(o);
        }
        public static implicit operator JsonNumber(long o)
        {
            return new JsonNumber(o);
        }
        public static implicit operator JsonNumber(double o)
        {
            return new JsonNumber(o);
        }
        public static implicit operator JsonNumber(float o)
        {
            return new JsonNumber(o);
        }

        public static implicit operator short(JsonNumber o)
        {
            return o != null ? short.Parse(o.ToString()) : (short)0;
        }
        /// <summary>
        /// Parses the stored text, so text with a fraction, such as 2.5, throws FormatException. A
        /// null JsonNumber yields 0 instead.
        /// </summary>
        public static implicit operator int(JsonNumber o)
        {
            return o != null ? int.Parse(o.ToString()) : 0;
        }
        public static implicit operator long(JsonNumber o)
        {
            return o != null ? long.Parse(o.ToString()) : 0L;
        }
        /// <summary>
        /// Only the double and float conversions parse with invariant culture, matching how the
        /// double and float constructors write their text.
        /// </summary>
        public static implicit operator double(JsonNumber o)
        {
            return o != null ? double.Parse(o.ToString(), System.Globalization.CultureInfo.InvariantCulture) : 0;
        }
        public static implicit operator float(JsonNumber o)
        {
            return o != null ? float.Parse(o.ToString(), System.Globalization.CultureInfo.InvariantCulture) : 0;
        }

        public int CompareTo(JsonNumber other)
        {
            // Comparison is on numeric value, so 9 sorts before 10 and -2 before -1.
            return ((double)this).CompareTo((double)other);
        }
        /// <summary>
        /// Both sides are compared as doubles, so CompareTo(3) on a number holding 2.5 returns a
        /// negative value.
        /// </summary>
        public int CompareTo(short other)
        {
            return ((double)this).CompareTo(other);
        }
        public int CompareTo(int other)
        {
            return ((double)this).CompareTo(other);
        }
        public int CompareTo(long other)
        {
            return ((double)this).CompareTo(other);
        }
        public int CompareTo(double other)
        {
            return ((double)this).CompareTo(other);
        }
        public int CompareTo(float other)
        {
            return ((double)this).CompareTo(other);
        }
    }
}
