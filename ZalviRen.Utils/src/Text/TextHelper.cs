/*
 * String helpers for fitting text to a UTF-8 byte limit, lowercasing the first letter, checking
 * for printable ASCII and finding a shared leading run of words.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ZalviRen.Utils.Text
{
	public static class TextHelper
	{
        public static int GetUtf8CharCount(this string str, int maxUtf8ByteLength)
        {
            // Tries prefixes from longest to shortest and returns the first length that fits. For
            // "aé" with a 2-byte limit, the full 3 bytes fail and "a" fits, giving 1; a result of
            // 0 means no prefix fits.
            for (var i = str.Length; i > 0; i--)
            {
                if (Encoding.UTF8.GetByteCount(str.Substring(0, i)) <= maxUtf8ByteLength)
                {
                    return i;
                }
            }
            return 0;
        }

        public static string LowercaseFirst(this string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return string.Empty;
            }
            return char.ToLower(s[0]) + s.Substring(1);
        }

		public static bool IsCleanAscii(this string s)
		{
			foreach (var c in s)
			{
				if (c < 32 || c > 126)
				{
					return false;
				}
			}
			return true;
		}

		public static string GetSequentialCommonWords(string firstInput, string secondInput)
		{
			var shortestLength = 0;
			var firstArray = firstInput.Split();
			var secondArray = secondInput.Split();
			var commonWords = new List<string>();

			shortestLength = Math.Min(firstArray.Length, secondArray.Length);
			// Stops at the first position where the words differ, compared case-sensitively: "the
			// red car" and "the red bus" give "the red".
			for (var i = 0; i < shortestLength; i++)
			{
				if (!firstArray[i].Equals(secondArray[i]))
				{
					break;
				}
				commonWords.Add(firstArray[i]);
			}

			return string.Join(" ", commonWords.ToArray());
		}
	}
}
