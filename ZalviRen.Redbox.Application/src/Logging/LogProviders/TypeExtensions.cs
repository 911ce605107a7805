using System;
using System.Reflection;

namespace ZalviRen.Redbox.Application.Logging.LogProviders
{
    internal static class TypeExtensions
    {
        /// <summary>
        /// The assembly that defines the type, read through TypeInfo so it works on every
        /// platform profile.
        /// </summary>
        internal static Assembly GetAssemblyPortable(this Type type)
        {
            return type.GetTypeInfo().Assembly;
        }
    }
}
