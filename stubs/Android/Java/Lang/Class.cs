// Stand-in for the Java API (Java.Lang.Class), not Android: reflection over the stand-in's own .NET types.
using System;
using System.Linq;
using System.Reflection;

namespace Java.Lang
{
    /// <summary>
    /// The runtime class of a Java-side object. Java method names are matched to the .NET names of the stand-in
    /// (first letter upper case), public or hidden.
    /// </summary>
    public sealed class Class : Object
    {
        private readonly Type _type;

        internal Class(Type type)
        {
            _type = type;
        }

        internal Type Type
        {
            get { return _type; }
        }

        /// <summary>
        /// Finds the method with this name and parameter types; throws NoSuchMethodException when there is none.
        /// </summary>
        public Reflect.Method GetMethod(string name, params Class[] parameterTypes)
        {
            var types = (parameterTypes ?? new Class[0]).Select(c => c.Type).ToArray();
            var netName = char.ToUpperInvariant(name[0]) + name.Substring(1);

            var method = _type.GetMethod(netName, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, types, null);
            if (method == null)
            {
                throw new NoSuchMethodException(name);
            }

            return new Reflect.Method(method);
        }

        public override string ToString()
        {
            return "class " + _type.FullName;
        }
    }
}
