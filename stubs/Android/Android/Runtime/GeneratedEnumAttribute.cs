// Stand-in for the Android API (Android.Runtime.GeneratedEnumAttribute), not Android: marks a parameter whose
// enum type was generated from Java int constants.
using System;

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }
}
