// Stand-in for the Java API (Java.Lang.String), not Android: a Java string, as WebView hands the script result to
// IValueCallback.OnReceiveValue.
namespace Java.Lang
{
    public sealed class String : Object
    {
        private readonly string _value;

        public String(string value)
        {
            _value = value;
        }

        public override string ToString()
        {
            return _value;
        }
    }
}
