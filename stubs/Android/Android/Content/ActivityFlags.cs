// Stand-in for the Android API (Android.Content.ActivityFlags), not Android: intent flags.
using System;

namespace Android.Content
{
    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 0x1,
        GrantWriteUriPermission = 0x2,
        NewTask = 0x10000000
    }
}
