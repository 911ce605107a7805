using System;

namespace ZalviRen.nLight.SensorNet
{
    /// <summary>
    /// The mode character of a firmware number ('A' Air, 'B' Bootloader, 'L' Loader,
    /// 'F' Application), the inverse of <see cref="FirmwareBranch.ParseMode"/>.
    /// </summary>
    public static class FirmwareModeExtensions
    {
        public static char ToCharacter(this FirmwareMode mode)
        {
            switch (mode)
            {
                case FirmwareMode.Air:
                    return 'A';
                case FirmwareMode.Bootloader:
                    return 'B';
                case FirmwareMode.Loader:
                    return 'L';
                case FirmwareMode.Application:
                    return 'F';
                default:
                    throw new ArgumentException(string.Format("Firmware mode {0} has no mode character", mode));
            }
        }

        /// <summary>
        /// The mode character as the ASCII byte that starts a firmware number.
        /// </summary>
        public static byte ToByte(this FirmwareMode mode)
        {
            return (byte)mode.ToCharacter();
        }

        /// <summary>
        /// Application and Air images are the main image of a device; bootloader and loader
        /// images only start it.
        /// </summary>
        public static bool IsMainImage(this FirmwareMode mode)
        {
            return mode == FirmwareMode.Application || mode == FirmwareMode.Air;
        }
    }
}
