using System;
using System.Collections;
using System.Collections.Generic;

namespace ZalviRen.Utils.Validation
{
    /// <summary>
    /// Static helper class for performing validation operations.
    /// </summary>
    public static class ValidationHelper
    {

        /// <summary>
        /// To Validates for out of range.
        /// </summary>
        /// <param name="arg">The argument.</param>
        /// <param name="name">The name.</param>
        /// <param name="length">The length.</param>
        /// <exception cref="System.ArgumentNullException">The argument cannot be null</exception>
        /// <exception cref="System.ArgumentOutOfRangeException"></exception>
        public static void ValidateForOutOfRange(this ICollection arg, string name, int length)
        {
            // Null is rejected before Count is read, so a null collection gets
            // ArgumentNullException rather than NullReferenceException.
            if (arg == null)
                throw new ArgumentNullException("Argument " + name + " cannot be null");

            // Count must match exactly: with length 16, both 15 and 17 fail. A negative length
            // rejects every collection.
            if (arg.Count != length)
                throw new ArgumentOutOfRangeException(string.Format("Argument {0} is out of range. It must be {1} in length.", name, length));
        }

        /// <summary>
        /// Validates for maximum length.
        /// </summary>
        /// <param name="arg">The argument.</param>
        /// <param name="name">The name.</param>
        /// <param name="length">The length.</param>
        /// <exception cref="System.ArgumentNullException"></exception>
        /// <exception cref="System.ArgumentOutOfRangeException"></exception>
        public static void ValidateForMaximumLength(this ICollection arg, string name, int length)
        {
            if (arg == null)
                throw new ArgumentNullException("Argument " + name + " cannot be null");

            // A count equal to length passes, as does an empty collection when length is zero or
            // more.
            if (arg.Count > length)
                throw new ArgumentOutOfRangeException(string.Format("Argument {0} is out of range. It must be {1} in length.", name, length));
        }

        /// <summary>
        /// Validates for number out of range.
        /// </summary>
        /// <param name="arg">The argument.</param>
        /// <param name="name">The name.</param>
        /// <param name="minValue">The minimum value.</param>
        /// <param name="maxValue">The maximum value.</param>
        /// <exception cref="System.ArgumentOutOfRangeException"></exception>
        public static void ValidateNumberForOutOfRange(this int arg, string name, int minValue, int maxValue)
        {
            // Both bounds are inclusive: with 1 and 10, values 1 and 10 pass while 0 and 11 throw.
            // If minValue exceeds maxValue, every value throws.
            if (arg > maxValue || arg < minValue)
                throw new ArgumentOutOfRangeException(string.Format("Argument {0} is out of range. Valid range is between {1} and {2}.", name, minValue, maxValue));
        }

        /// <summary>
        /// Validates for number out of range.
        /// </summary>
        /// <param name="arg">The argument.</param>
        /// <param name="name">The name.</param>
        /// <param name="minValue">The minimum value.</param>
        /// <param name="maxValue">The maximum value.</param>
        /// <exception cref="System.ArgumentOutOfRangeException"></exception>
        public static void ValidateNumberForOutOfRange(this int arg, string name, uint minValue, uint maxValue)
        {
            // Comparing int with uint promotes both to long, so a negative arg is below any
            // minValue and always throws, with no wraparound.
            if (arg > maxValue || arg < minValue)
                throw new ArgumentOutOfRangeException(string.Format("Argument {0} is out of range. Valid range is between {1} and {2}.", name, minValue, maxValue));
        }

        /// <summary>
        /// Validates the argument object for null.
        /// </summary>
        /// <param name="arg">Object to be validated.</param>
        /// <param name="name">Name fo the object to use in the exception message.</param>
        /// <exception cref="System.ArgumentNullException"></exception>
        public static void ValidateForNull(this object arg, string name)
        {
            if (arg == null)
                throw new ArgumentNullException("Argument " + name + " cannot be null");
        }
    }
}
