/*
 * Pairs a device id with a display label and an identity-support flag.
 */
using System.Runtime.CompilerServices;

namespace ZalviRen.nLight
{
    public class DeviceLabel
    {
        public string DeviceId { get; set; }

        public string Label { get; set; }

        public bool IsIdentitySupport { get; set; }
    }
}
