/*
 * Finds TraceEventType at runtime by reflection and caches the enum type and five of its level
 * values in static fields, all filled once by the static constructor.
 */
using System;

namespace ZalviRen.Redbox.Application.Logging.LogProviders
{
    /// <summary>
    /// Represents the values from the System.Diagnostics.TraceEventType enum, looked up at runtime to avoid a hard
    /// dependency on the .NET 4 framework.
    /// </summary>
    internal static class TraceEventTypeValues
    {
        internal static readonly Type Type;
        internal static readonly int Verbose;
        internal static readonly int Information;
        internal static readonly int Warning;
        internal static readonly int Error;
        internal static readonly int Critical;

        static TraceEventTypeValues()
        {
            // Takes the assembly that holds Uri and looks up the enum in it by its full name.
            var assembly = typeof(Uri).GetAssemblyPortable();
            // If the assembly or the type cannot be found, the constructor returns early, leaving
            // Type null and every level at 0.
            if (assembly == null)
            {
                return;
            }

            Type = assembly.GetType("System.Diagnostics.TraceEventType");
            if (Type == null)
            {
                return;
            }

            // Enum.Parse returns a boxed member, and casting it to int gives that member's numeric
            // value.
            Verbose = (int)Enum.Parse(Type, "Verbose");
            Information = (int)Enum.Parse(Type, "Information");
            Warning = (int)Enum.Parse(Type, "Warning");
            Error = (int)Enum.Parse(Type, "Error");
            Critical = (int)Enum.Parse(Type, "Critical");
        }
    }
}
