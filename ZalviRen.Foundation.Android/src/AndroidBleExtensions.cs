/*
 * Converts between .NET Guid and Android's UUID types by round-tripping through their string
 * forms; the adapter uses ToPUuid when building service scan filters.
 */
using Android.OS;
using System;

namespace ZalviRen.Foundation.Android.BluetoothLE
{
    public static class AndroidBleExtensions
    {
        public static ParcelUuid ToPUuid(this Guid id)
        {
            return ParcelUuid.FromString(id.ToString());
        }

        public static Guid ToGuid(this ParcelUuid uuid)
        {
            // Guid.Parse throws FormatException for any unparsable string.
            return Guid.Parse(uuid.ToString());
        }

        public static Guid ToGuid(this Java.Util.UUID uuid)
        {
            return Guid.Parse(uuid.ToString());
        }
    }
}
