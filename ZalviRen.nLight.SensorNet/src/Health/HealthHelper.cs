/*
 * Builds a table of fixed-position health fields keyed by HealthType, once, when the type is
 * initialized. Each entry records a start byte, start bit 0, a bit length of 8 or 16, and a flag
 * for the report layout it belongs to. The standard fields follow one another from byte 2 through
 * byte 22. One more field, flagged Gfx, sits at byte 0 of its own layout.
 */
using System;
using System.Collections.Generic;
using ZalviRen.Utils.Collections;

namespace ZalviRen.nLight.SensorNet.Health
{
    /// <summary>
    /// Helper for health messages
    /// </summary>
    public static class HealthHelper
    {
        /// <summary>
        /// Static readonly, so the table is built by the type initializer before first use and
        /// shared by every reader.
        /// </summary>
        internal static readonly KeyedCollection<HealthType, HealthField> HealthFields = GetHealthFields();

        /// <summary>
        /// Keys each field by its Type, so lookups go by health type rather than by position.
        /// </summary>
        private static KeyedCollection<HealthType, HealthField> GetHealthFields()
        {
            var list = new KeyedCollection<HealthType, HealthField>(p=> p.Type);

            // The standard layout begins at byte 2; bytes 0 and 1 are not described by any
            // standard field.
            list.Add(new HealthField(HealthType.StackOverflow, "Stack overflow", 2, 0, 8, HealthFieldFlags.Standard));
            list.Add(new HealthField(HealthType.BootCycles, "Boot cycles", 3, 0, 8, HealthFieldFlags.Standard));
            list.Add(new HealthField(HealthType.WatchdogTimerResets, "Watchdog timer resets", 4, 0, 8, HealthFieldFlags.Standard));
            list.Add(new HealthField(HealthType.ExternalResets, "External resets", 5, 0, 8, HealthFieldFlags.Standard));
            list.Add(new HealthField(HealthType.FlashSaves, "Flash saves", 6, 0, 8, HealthFieldFlags.Standard));
            list.Add(new HealthField(HealthType.Collisions, "Noise detected on data lines", 7, 0, 8, HealthFieldFlags.Standard));
            list.Add(new HealthField(HealthType.BadChecksums, "Corrupted messages", 8, 0, 8, HealthFieldFlags.Standard));
            list.Add(new HealthField(HealthType.FirmwareInterruptErrors, "Firmware interrupt errors", 9, 0, 8, HealthFieldFlags.Standard));
            list.Add(new HealthField(HealthType.FirmwareTimeoutErrors, "Firmware timeout errors", 10, 0, 8, HealthFieldFlags.Standard));
            list.Add(new HealthField(HealthType.ThrowTimeouts, "Button presses / relay throw timeouts", 11, 0, 8, HealthFieldFlags.Standard));
            list.Add(new HealthField(HealthType.FirmwareErrorCode, "Firmware error code", 12, 0, 8, HealthFieldFlags.Standard));
            // The 16-bit fields take two bytes each, so each start is the previous one plus 2: 13,
            // 15, 17, 19. The next 8-bit field starts at 21.
            list.Add(new HealthField(HealthType.ArtificialLightContributionP1, "Pole 1 artificial light contribution", 13, 0, 16, HealthFieldFlags.Standard));
            list.Add(new HealthField(HealthType.ArtificialLightContributionP2, "Pole 2 artificial light contribution", 15, 0, 16, HealthFieldFlags.Standard));
            list.Add(new HealthField(HealthType.VoltageP1, "Port 1 bus voltage", 17, 0, 16, HealthFieldFlags.Standard));
            list.Add(new HealthField(HealthType.VoltageP2, "Port 2 bus voltage", 19, 0, 16, HealthFieldFlags.Standard));
            list.Add(new HealthField(HealthType.AdaptivePirLockoutDelay, "Adaptive PIR lockout delay", 21, 0, 8, HealthFieldFlags.Standard));
            list.Add(new HealthField(HealthType.PhotocellCalibrationOffset, "Photocell calibration value", 22, 0, 8, HealthFieldFlags.Standard));

            // GFX
            list.Add(new HealthField(HealthType.FilePointersInUse, "File pointers in use", 0, 0, 8, HealthFieldFlags.Gfx));

            // The single-byte photocell field ends the standard layout at byte 22.
            return list;
        }
    }
}
