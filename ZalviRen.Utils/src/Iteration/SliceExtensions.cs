using System;
using System.Text;

namespace ZalviRen.Utils.Iteration
{
    /// <summary>
    /// Python-style slicing.
    /// </summary>
    public static class SliceExtensions
    {
        /// <summary>
        /// The characters from <paramref name="start"/> up to (not including) <paramref name="stop"/>,
        /// taking every <paramref name="step"/>th. Negative indices count from the end, and indices
        /// past either end are clamped, as in Python: "ABCDEF".Slice(-4, 6) gives "CDEF".
        /// </summary>
        public static string Slice(this string s, int start, int stop, int step = 1)
        {
            if (step == 0)
            {
                throw new ArgumentException("Step must be a non-zero value", nameof(step));
            }
            var length = s.Length;
            start = Adjust(start, length, step);
            stop = Adjust(stop, length, step);

            var builder = new StringBuilder();
            if (step > 0)
            {
                for (var i = start; i < stop; i += step)
                {
                    builder.Append(s[i]);
                }
            }
            else
            {
                for (var i = start; i > stop; i += step)
                {
                    builder.Append(s[i]);
                }
            }
            return builder.ToString();
        }

        private static int Adjust(int index, int length, int step)
        {
            if (index < 0)
            {
                index += length;
                if (index < 0)
                {
                    // Going backwards, -1 stands for "before the first character".
                    return step < 0 ? -1 : 0;
                }
                return index;
            }
            if (index >= length)
            {
                return step < 0 ? length - 1 : length;
            }
            return index;
        }
    }
}
