// Stand-in for Conditions.ConditionValidator<T> of the Conditions validation library (not served by
// NuGet).
namespace Conditions
{
    /// <summary>
    /// An argument under check. Each check returns the validator, so checks chain.
    /// </summary>
    public class ConditionValidator<T>
    {
        public readonly T Value;

        public readonly string ArgumentName;

        public ConditionValidator(T value, string argumentName)
        {
            Value = value;
            ArgumentName = argumentName;
        }
    }
}
