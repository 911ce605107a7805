// Stand-in for the validator extension methods of the Conditions validation library (not served by
// NuGet).
using System;
using System.Collections.Generic;

namespace Conditions
{
    /// <summary>
    /// The checks on a validator, and the value.Requires("name") form of Condition.Requires.
    /// </summary>
    public static class ValidatorExtensions
    {
        public static ConditionValidator<T> Requires<T>(this T value, string argumentName)
        {
            return Condition.Requires(value, argumentName);
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException unless the value is greater than minValue.
        /// </summary>
        public static ConditionValidator<T> IsGreaterThan<T>(this ConditionValidator<T> validator, T minValue)
        {
            if (Comparer<T>.Default.Compare(validator.Value, minValue) <= 0)
            {
                throw new ArgumentOutOfRangeException(validator.ArgumentName, validator.Value,
                    string.Format("{0} should be greater than {1}.", validator.ArgumentName, minValue));
            }
            return validator;
        }
    }
}
