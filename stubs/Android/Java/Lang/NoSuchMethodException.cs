// Stand-in for the Java API (Java.Lang.NoSuchMethodException), not Android: thrown by Class.GetMethod.
namespace Java.Lang
{
    public class NoSuchMethodException : System.Exception
    {
        public NoSuchMethodException(string message) : base(message)
        {
        }
    }
}
