// Stand-in for the Java API (Java.Lang.Boolean), not Android: a boxed boolean, as reflective calls return it.
namespace Java.Lang
{
    public sealed class Boolean : Object
    {
        private readonly bool _value;

        public Boolean(bool value)
        {
            _value = value;
        }

        public bool BooleanValue()
        {
            return _value;
        }

        public override string ToString()
        {
            return _value ? "true" : "false";
        }
    }
}
