// Stand-in for the Android API (Android.Content.BroadcastReceiverAttribute), not Android: the manifest entry of a
// receiver.
using System;

namespace Android.Content
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
    }
}
