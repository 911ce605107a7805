// Stand-in for the Android API (Android.Content.PM enums), not Android: permission results, configuration changes
// and package-info flags.
using System;

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenSize = 0x400
    }

    [Flags]
    public enum PackageInfoFlags
    {
        Activities = 0x1
    }
}
