// Stand-in for the Java API (Java.Lang.Object of Mono.Android), not Android: the base of the Java-side classes,
// so the project's Android code compiles and runs on Linux.
using System;

namespace Java.Lang
{
    /// <summary>
    /// Base of every Java-side object: disposable, with its runtime <see cref="Class"/>.
    /// </summary>
    public class Object : IDisposable
    {
        /// <summary>
        /// The runtime class, used for reflection (Class.GetMethod).
        /// </summary>
        public Class Class
        {
            get { return new Class(GetType()); }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// Unboxes a java.lang.Boolean, as a reflective call's result.
        /// </summary>
        public static explicit operator bool(Object value)
        {
            return ((Boolean)value).BooleanValue();
        }

        public override string ToString()
        {
            return GetType().FullName + "@" + GetHashCode().ToString("x");
        }
    }
}
