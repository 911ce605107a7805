using System;
using System.Globalization;

namespace ZalviRen.Utils.Json
{
    /// <summary>
    /// Reads JSON text into <see cref="JsonValue"/> trees. JSON null becomes a C# null, as the
    /// serializers write a null entry as "null". Numbers keep their text exactly.
    /// </summary>
    public static class JsonParser
    {
        /// <summary>
        /// Parses one JSON value; only whitespace may follow it.
        /// </summary>
        /// <exception cref="FormatException">The text is not valid JSON.</exception>
        public static JsonValue Parse(string json)
        {
            if (json == null)
            {
                throw new ArgumentNullException(nameof(json));
            }
            var position = 0;
            var value = ParseValue(json, ref position);
            SkipWhitespace(json, ref position);
            if (position != json.Length)
            {
                throw Error(json, position, "Unexpected text after the value");
            }
            return value;
        }

        private static JsonValue ParseValue(string json, ref int position)
        {
            SkipWhitespace(json, ref position);
            if (position >= json.Length)
            {
                throw Error(json, position, "Unexpected end of text");
            }
            var c = json[position];
            switch (c)
            {
                case '{':
                    return ParseObject(json, ref position);
                case '[':
                    return ParseArray(json, ref position);
                case '"':
                    return ParseString(json, ref position);
                case 't':
                    ExpectWord(json, ref position, "true");
                    return new JsonBoolean(true);
                case 'f':
                    ExpectWord(json, ref position, "false");
                    return new JsonBoolean(false);
                case 'n':
                    ExpectWord(json, ref position, "null");
                    return null;
                default:
                    if (c == '-' || (c >= '0' && c <= '9'))
                    {
                        return ParseNumber(json, ref position);
                    }
                    throw Error(json, position, $"Unexpected character '{c}'");
            }
        }

        private static JsonObject ParseObject(string json, ref int position)
        {
            var result = new JsonObject();
            position++; // '{'
            SkipWhitespace(json, ref position);
            if (Peek(json, position) == '}')
            {
                position++;
                return result;
            }
            while (true)
            {
                SkipWhitespace(json, ref position);
                if (Peek(json, position) != '"')
                {
                    throw Error(json, position, "Expected a member name");
                }
                string key = ParseString(json, ref position);
                SkipWhitespace(json, ref position);
                Expect(json, ref position, ':');
                result.Add(key, ParseValue(json, ref position));
                SkipWhitespace(json, ref position);
                if (Peek(json, position) == ',')
                {
                    position++;
                    continue;
                }
                Expect(json, ref position, '}');
                return result;
            }
        }

        private static JsonArray ParseArray(string json, ref int position)
        {
            var result = new JsonArray();
            position++; // '['
            SkipWhitespace(json, ref position);
            if (Peek(json, position) == ']')
            {
                position++;
                return result;
            }
            while (true)
            {
                result.Add(ParseValue(json, ref position));
                SkipWhitespace(json, ref position);
                if (Peek(json, position) == ',')
                {
                    position++;
                    continue;
                }
                Expect(json, ref position, ']');
                return result;
            }
        }

        private static JsonString ParseString(string json, ref int position)
        {
            var result = new JsonString();
            position++; // opening quote
            while (true)
            {
                if (position >= json.Length)
                {
                    throw Error(json, position, "Unterminated string");
                }
                var c = json[position++];
                if (c == '"')
                {
                    return result;
                }
                if (c != '\\')
                {
                    result.Append(c);
                    continue;
                }
                if (position >= json.Length)
                {
                    throw Error(json, position, "Unterminated escape");
                }
                var escaped = json[position++];
                switch (escaped)
                {
                    case '"':
                    case '\\':
                    case '/':
                        result.Append(escaped);
                        break;
                    case 'b':
                        result.Append('\b');
                        break;
                    case 'f':
                        result.Append('\f');
                        break;
                    case 'n':
                        result.Append('\n');
                        break;
                    case 'r':
                        result.Append('\r');
                        break;
                    case 't':
                        result.Append('\t');
                        break;
                    case 'u':
                        int code;
                        if (position + 4 > json.Length ||
                            !int.TryParse(json.Substring(position, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                        {
                            throw Error(json, position, "Bad \\u escape");
                        }
                        result.Append((char)code);
                        position += 4;
                        break;
                    default:
                        throw Error(json, position - 1, $"Unknown escape '\\{escaped}'");
                }
            }
        }

        private static JsonNumber ParseNumber(string json, ref int position)
        {
            var start = position;
            if (json[position] == '-')
            {
                position++;
            }
            var digitsStart = position;
            SkipDigits(json, ref position);
            if (position == digitsStart)
            {
                throw Error(json, position, "Expected a digit");
            }
            if (Peek(json, position) == '.')
            {
                position++;
                var fractionStart = position;
                SkipDigits(json, ref position);
                if (position == fractionStart)
                {
                    throw Error(json, position, "Expected a digit after '.'");
                }
            }
            var e = Peek(json, position);
            if (e == 'e' || e == 'E')
            {
                position++;
                var sign = Peek(json, position);
                if (sign == '+' || sign == '-')
                {
                    position++;
                }
                var exponentStart = position;
                SkipDigits(json, ref position);
                if (position == exponentStart)
                {
                    throw Error(json, position, "Expected a digit in the exponent");
                }
            }
            var result = new JsonNumber();
            result.Append(json.Substring(start, position - start));
            return result;
        }

        private static void SkipDigits(string json, ref int position)
        {
            while (position < json.Length && json[position] >= '0' && json[position] <= '9')
            {
                position++;
            }
        }

        private static void SkipWhitespace(string json, ref int position)
        {
            while (position < json.Length && (json[position] == ' ' || json[position] == '\t' || json[position] == '\r' || json[position] == '\n'))
            {
                position++;
            }
        }

        private static char Peek(string json, int position)
        {
            return position < json.Length ? json[position] : '\0';
        }

        private static void Expect(string json, ref int position, char expected)
        {
            if (Peek(json, position) != expected)
            {
                throw Error(json, position, $"Expected '{expected}'");
            }
            position++;
        }

        private static void ExpectWord(string json, ref int position, string word)
        {
            if (string.CompareOrdinal(json, position, word, 0, word.Length) != 0)
            {
                throw Error(json, position, $"Expected '{word}'");
            }
            position += word.Length;
        }

        private static FormatException Error(string json, int position, string message)
        {
            return new FormatException($"{message} at position {position} of JSON text");
        }
    }
}
