// Stand-in for Conditions.Condition of the Conditions validation library (not served by NuGet).
namespace Conditions
{
    /// <summary>
    /// Entry point of the precondition checks: Condition.Requires(value, "name").IsGreaterThan(0)
    /// throws when the value fails the check.
    /// </summary>
    public static class Condition
    {
        /// <summary>
        /// Starts the checks of a method argument.
        /// </summary>
        public static ConditionValidator<T> Requires<T>(T value, string argumentName)
        {
            return new ConditionValidator<T>(value, argumentName);
        }
    }
}
