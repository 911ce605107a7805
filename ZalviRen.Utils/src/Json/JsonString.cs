/*
 * Holds JSON string content as raw, unescaped text and produces its quoted, escaped JSON form in
 * Serialize. ToString gives back the raw text, unlike the number, boolean, array and object types,
 * whose ToString returns the serialized form.
 */
namespace ZalviRen.Utils.Json
{
    public class JsonString: JsonValue, System.IComparable, System.IComparable<string>
    {
        private readonly System.Text.StringBuilder _value = new System.Text.StringBuilder();

        public JsonString()
        {
            _value = new System.Text.StringBuilder();
        }

        public JsonString(string s)
        {
            Append(s);
        }

        public JsonString(char c)
        {
            Append(c);
        }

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
            var svalue = _value.ToString();

            // Content that is exactly one NUL character is written as an empty string, that is,
            // two quote marks.
            if (svalue == null || (svalue.Length == 1 && svalue[0] == (char)0))
            {
                sb.Append('"', 2);
                return;
            }

            // Reserves room for the text plus its two quotes; escapes can still grow the builder
            // beyond this.
            sb.EnsureCapacity(sb.Length + svalue.Length + 2);

            sb.Append('"');


            foreach (var c in svalue)
            {
                switch (c)
                {
                    case '\\':
                        sb.Append("\\\\");
                        break;
                    case '\b':
                        sb.Append("\\b");
                        break;
                    case '\t':
                        sb.Append("\\t");
                        break;
                    case '\r':
                        sb.Append("\\r");
                        break;
                    case '\n':
                        sb.Append("\\n");
                        break;
                    case '\f':
                        sb.Append("\\f");
                        break;
                    default:
                        if (c < ' ')
                        {
                            sb.Append("\\u");
                            sb.Append(((int)c).ToString("x4", System.Globalization.CultureInfo.InvariantCulture));
                        }
                        else if (c == '"')
                        {
                            sb.Append("\\");
                            sb.Append(c);
                        }
                        else
                        {
                            sb.Append(c);
                        }

                        break;
                }
            }

            sb.Append('"');
        }

        public override string ToString()
        {
            return _value.ToString();
        }

        public static implicit operator JsonString(string o)
        {
            return o == null ? null : new JsonString(o);
        }

        public static implicit operator string(JsonString o)
        {
            return o == null ? null : o.ToString();
        }

        /// <summary>
        /// The cast to string means a non-string argument throws InvalidCastException, while null
        /// goes on to CompareTo(string).
        /// </summary>
        public int CompareTo(object other)
        {
            return CompareTo((string) other);
        }

        public int CompareTo(string other)
        {
            // Uses string.CompareTo, a culture-sensitive comparison under which any non-null value
            // sorts after null.
            return _value.ToString().CompareTo(other);
        }
    }
}
