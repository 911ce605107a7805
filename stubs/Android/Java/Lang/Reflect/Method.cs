// Stand-in for the Java API (Java.Lang.Reflect.Method), not Android: invokes a stand-in method found by
// Class.GetMethod.
using System.Linq;
using System.Reflection;

namespace Java.Lang.Reflect
{
    public sealed class Method : Object
    {
        private readonly MethodInfo _method;

        internal Method(MethodInfo method)
        {
            _method = method;
        }

        /// <summary>
        /// Calls the method on <paramref name="receiver"/>; a bool or string result comes back boxed as
        /// java.lang.Boolean / java.lang.String.
        /// </summary>
        public Object Invoke(Object receiver, params Object[] args)
        {
            var netArgs = (args ?? new Object[0]).Select(ToNet).ToArray();
            var result = _method.Invoke(receiver, netArgs);

            if (result is bool b)
            {
                return new Boolean(b);
            }
            if (result is string s)
            {
                return new String(s);
            }
            return (Object)result;
        }

        private static object ToNet(Object value)
        {
            if (value is Boolean b)
            {
                return b.BooleanValue();
            }
            if (value is String s)
            {
                return s.ToString();
            }
            return value;
        }
    }
}
