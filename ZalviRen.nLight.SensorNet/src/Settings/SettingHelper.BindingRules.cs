using System.Linq;
using ZalviRen.Utils.Collections;

namespace ZalviRen.nLight.SensorNet.Settings
{
    public static partial class SettingHelper
    {
        /// <summary>
        /// One field of a settings layout: its encoding, its byte offset within its section, its
        /// bits within that byte (start bit and length; wider fields run over the next bytes,
        /// high byte first) and the device feature it needs.
        /// </summary>
        private struct LayoutField
        {
            public SettingEncoding Encoding;
            public int Offset;
            public int StartBit;
            public int BitLength;
            public MatchingRule Feature;
        }

        /// <summary>
        /// The settings layout of one family of devices (devices of the listed schemes). Both the
        /// standard and the master payload start with the scheme and mask bytes; then come the
        /// device-wide fields and then one block per pole, pole n at
        /// <c>2 + device length + (n - 1) * pole length</c>. The number of poles is the POLES
        /// define of the format key. A field whose feature the device lacks leaves its bytes zero.
        /// </summary>
        private class SettingLayout
        {
            public int[] Schemes;
            public int DeviceStandardLength;
            public int PoleStandardLength;
            public int DeviceMasterLength;
            public int PoleMasterLength;
            public LayoutField[] DeviceStandard = new LayoutField[0];
            public LayoutField[] PoleStandard = new LayoutField[0];
            public LayoutField[] DeviceMaster = new LayoutField[0];
            public LayoutField[] PoleMaster = new LayoutField[0];

            public bool Matches(DefaultDictionary<string, int> d)
            {
                return System.Array.IndexOf(Schemes, d["SCHEME"]) >= 0;
            }

            public int GetStandardLength(int poles)
            {
                return SchemeMaskLength + DeviceStandardLength + poles * PoleStandardLength;
            }

            public int GetMasterLength(int poles)
            {
                return SchemeMaskLength + DeviceMasterLength + poles * PoleMasterLength;
            }
        }

        /// <summary>
        /// Every settings payload starts with the scheme and the mask of its format key.
        /// </summary>
        private const int SchemeMaskLength = 2;

        private static LayoutField Field(SettingEncoding encoding, int offset, MatchingRule feature = null)
        {
            return Field(encoding, offset, 0, 8, feature);
        }

        private static LayoutField Field(SettingEncoding encoding, int offset, int startBit, int bitLength, MatchingRule feature = null)
        {
            return new LayoutField
            {
                Encoding = encoding,
                Offset = offset,
                StartBit = startBit,
                BitLength = bitLength,
                Feature = feature ?? (d => true)
            };
        }

        /// <summary>
        /// The layouts of the device families, read with the symbols the format keys define
        /// (PIR, PHOTOCELL, DIMMING, RELAY, OUTPUTS, IO, PCD, SWBROADCASTER, SCENESCHEME ...).
        /// </summary>
        private static SettingLayout[] GetSettingLayouts()
        {
            // Sensors, power packs, IO, phase-cut dimmers and panels: outputs with tracking,
            // sensors with broadcasting.
            var outputs = new SettingLayout
            {
                Schemes = new[] { 0x02, 0x04, 0x0A, 0x0F, 0x14, 0x16, 0x19 },
                PoleStandardLength = 14,
                PoleStandard = new[]
                {
                    Field(SettingEncoding.TimeDelay_nLight, 0, d => d["PIR"] == 1 || d["OUTPUTS"] == 1),
                    Field(SettingEncoding.OccupancyTracking, 1, d => d["OUTPUTS"] == 1),
                    Field(SettingEncoding.PhotocellTracking, 2, d => d["OUTPUTS"] == 1),
                    Field(SettingEncoding.SwitchTracking, 3, d => d["OUTPUTS"] == 1),
                    Field(SettingEncoding.Override, 4, d => d["RELAY"] == 1 || d["DIMMING"] == 1),
                    Field(SettingEncoding.OccupiedBrightLevel_Granular, 5, d => d["DIMMING"] == 1),
                    Field(SettingEncoding.UnoccupiedDimLevel_Granular, 6, d => d["DIMMING"] == 1),
                    Field(SettingEncoding.SetPointTensDigit_Extended, 7, 4, 4, d => d["PHOTOCELL"] == 1),
                    Field(SettingEncoding.SetPointOnesDigit, 7, 0, 4, d => d["PHOTOCELL"] == 1),
                    Field(SettingEncoding.PhotocellMode, 8, d => d["PHOTOCELL"] == 1),
                    Field(SettingEncoding.OccupancyBroadcasting, 9, d => d["PIR"] == 1),
                    Field(SettingEncoding.PhotocellBroadcasting, 10, d => d["PHOTOCELL"] == 1),
                    Field(SettingEncoding.SpecialModes_nLight, 11, d => d["PIR"] == 1 || d["OUTPUTS"] == 1),
                    Field(SettingEncoding.NioInput_Original, 12, d => d["IO"] == 1),
                    Field(SettingEncoding.SwitchBroadcasting, 13, d => d["IO"] == 1 && d["SWBROADCASTER"] == 1),
                    // Dimming outputs without IO keep their time clock in the two IO bytes.
                    Field(SettingEncoding.TimeClockMode, 12, d => d["DIMMING"] == 1 && d["IO"] == 0),
                    Field(SettingEncoding.TimeClockFadeLevel, 13, d => d["DIMMING"] == 1 && d["IO"] == 0),
                    // Dimming outputs without a sensor keep the idle time until they dim in the
                    // occupancy broadcasting byte (not the nLight AIR ones).
                    Field(SettingEncoding.IdleTimeUntilDim_nLight, 9, d => d["DIMMING"] == 1 && d["PIR"] == 0 && d["SCHEME"] != AirScheme),
                    // Outputs follow a photocell at an offset from its level, in the photocell byte of
                    // devices without one; photocells without dimming or IO keep their bright
                    // set-point (1 to 900 fc), the offset and their daylight method in the dimming and
                    // IO bytes, with the run flag of its automatic set-point.
                    Field(SettingEncoding.DualZoneOffset, 8, d => d["OUTPUTS"] == 1 && d["PHOTOCELL"] == 0),
                    Field(SettingEncoding.SetPointBright_Original, 5, 0, 16, d => d["PHOTOCELL"] == 1 && d["DIMMING"] == 0),
                    Field(SettingEncoding.DualZoneOffset, 12, d => d["OUTPUTS"] == 1 && d["PHOTOCELL"] == 1 && d["DIMMING"] == 0 && d["IO"] == 0),
                    Field(SettingEncoding.DaylightMethod, 13, 0, 4, d => d["PHOTOCELL"] == 1 && d["DIMMING"] == 0 && d["IO"] == 0),
                    Field(SettingEncoding.AutoSetPoint, 13, 4, 1, d => d["PHOTOCELL"] == 1 && d["DIMMING"] == 0 && d["IO"] == 0),
                },
                DeviceMasterLength = 4,
                DeviceMaster = new[]
                {
                    Field(SettingEncoding.OccupancyPirSensitivity, 0, d => d["PIR"] == 1),
                    Field(SettingEncoding.RelayAlwaysOn, 1, d => d["RELAY"] == 1),
                    Field(SettingEncoding.DimmingCurve, 2, d => d["DIMMING"] == 1),
                    Field(SettingEncoding.PhaseCutDimmingType, 3, d => d["PCD"] == 1),
                },
                PoleMasterLength = 10,
                PoleMaster = new[]
                {
                    Field(SettingEncoding.OccupancyTrackingChannels, 0, 0, 16, d => d["OUTPUTS"] == 1),
                    Field(SettingEncoding.PhotocellTrackingChannels, 2, 0, 16, d => d["OUTPUTS"] == 1),
                    Field(SettingEncoding.SwitchTrackingChannels, 4, 0, 16, d => d["OUTPUTS"] == 1),
                    Field(SettingEncoding.OccupancyBroadcastChannel, 6, 0, 4, d => d["PIR"] == 1),
                    Field(SettingEncoding.PhotocellBroadcastChannel, 6, 4, 4, d => d["PHOTOCELL"] == 1),
                    Field(SettingEncoding.SwitchBroadcastChannel, 7, 0, 4, d => d["SWBROADCASTER"] == 1),
                    Field(SettingEncoding.HighEndTrim_Digital, 8, d => d["DIMMING"] == 1 && d["PCD"] == 0),
                    Field(SettingEncoding.LowEndTrim_Digital, 9, d => d["DIMMING"] == 1 && d["PCD"] == 0),
                    Field(SettingEncoding.HighEndTrim_Pcd, 8, d => d["PCD"] == 1),
                    Field(SettingEncoding.LowEndTrim_Pcd, 9, d => d["PCD"] == 1),
                },
            };

            // Wall pods and scene selectors: one block per button.
            var buttons = new SettingLayout
            {
                Schemes = new[] { 0x06, 0x09, 0x27 },
                PoleStandardLength = 5,
                PoleStandard = new[]
                {
                    Field(SettingEncoding.ButtonAction, 0),
                    Field(SettingEncoding.ButtonEnabled, 1),
                    Field(SettingEncoding.SceneExpirationTime, 2, d => d["SCENESCHEME"] == 1),
                    Field(SettingEncoding.SceneVisible, 3, d => d["SCENESCHEME"] == 1),
                    Field(SettingEncoding.WallPodVisible, 4, d => d["SCENESCHEME"] == 0),
                },
                DeviceMasterLength = 1,
                DeviceMaster = new[]
                {
                    Field(SettingEncoding.DimWhenHeld, 0, d => d["SCHEME"] == 0x06),
                },
                PoleMasterLength = 1,
                PoleMaster = new[]
                {
                    Field(SettingEncoding.SwitchBroadcastChannel, 0, 0, 4),
                },
            };

            // Graphic wall pods: the screen settings, then the wall pods it shows.
            var graphic = new SettingLayout
            {
                Schemes = new[] { 0x0D },
                DeviceStandardLength = 8,
                DeviceStandard = new[]
                {
                    Field(SettingEncoding.ScreenSaverMode, 0),
                    Field(SettingEncoding.ActiveScreenBrightness, 1),
                    Field(SettingEncoding.ScreenSaverTimeout, 2),
                    Field(SettingEncoding.ScreenBacklightTimeout, 3),
                    Field(SettingEncoding.IdleScreenBrightness, 4),
                    Field(SettingEncoding.SetupScreenTimeout, 5),
                    Field(SettingEncoding.GfxScreenOrder_NoPresets, 6),
                    Field(SettingEncoding.GfxPasswordProtection, 7),
                },
                PoleStandardLength = 2,
                PoleStandard = new[]
                {
                    Field(SettingEncoding.WallPodVisible, 0),
                    Field(SettingEncoding.PresetVisible, 1),
                },
                PoleMasterLength = 1,
                PoleMaster = new[]
                {
                    Field(SettingEncoding.SwitchBroadcastChannel, 0, 0, 4),
                },
            };

            // Bridges pass global signals between their ports; gateways have no settings.
            var bridges = new SettingLayout
            {
                Schemes = new[] { 0x05 },
                DeviceStandardLength = 2,
                DeviceStandard = new[]
                {
                    Field(SettingEncoding.InterBridgeGlobalOccupancyBcast, 0),
                    Field(SettingEncoding.InterBridgeGlobalPhotocellBcast, 1),
                },
            };

            // nLight AIR fixtures and sensors: the pole blocks of the outputs family, with
            // device-wide daylighting settings and device-wide trims.
            var air = new SettingLayout
            {
                Schemes = new[] { AirScheme },
                DeviceStandardLength = 4,
                DeviceStandard = new[]
                {
                    Field(SettingEncoding.AutoSetPoint, 0, d => d["PHOTOCELL"] == 1),
                    Field(SettingEncoding.SetPointBright_Original, 1, 0, 16, d => d["PHOTOCELL"] == 1),
                    Field(SettingEncoding.MaxLightOutput, 3, d => d["PHOTOCELL"] == 1),
                },
                // After the outputs' pole block, the behaviours' occupancy settings: a sensor's
                // idle time until dim and microphonics, a dimming output's maintained dim level
                // and its unoccupied dim level, whose 0 is a level (off), not the default.
                PoleStandardLength = outputs.PoleStandardLength + 4,
                PoleStandard = outputs.PoleStandard.Concat(new[]
                {
                    Field(SettingEncoding.IdleTimeUntilDim_nLight, 14, d => d["PIR"] == 1),
                    Field(SettingEncoding.Microphonics, 15, d => d["PIR"] == 1),
                    Field(SettingEncoding.MaintainDimLevelWhenVacant, 16, d => d["DIMMING"] == 1),
                    Field(SettingEncoding.OffsetExtBreakInDurationMinutes, 17, d => d["DIMMING"] == 1),
                }).ToArray(),
                DeviceMasterLength = 11,
                DeviceMaster = new[]
                {
                    Field(SettingEncoding.OccupancyPirSensitivity, 0, d => d["PIR"] == 1),
                    Field(SettingEncoding.TrimVoltageHighEnd, 0, d => d["DIMMING"] == 1 && d["PCD"] == 0),
                    Field(SettingEncoding.TrimVoltageLowEnd, 1, d => d["DIMMING"] == 1 && d["PCD"] == 0),
                    Field(SettingEncoding.TrimDigitalHighEnd, 2, 0, 16, d => d["DIMMING"] == 1 && d["PCD"] == 0),
                    Field(SettingEncoding.TrimDigitalLowEnd, 4, 0, 16, d => d["DIMMING"] == 1 && d["PCD"] == 0),
                    Field(SettingEncoding.TrimPrecisionHighEnd, 2, 0, 16, d => d["PCD"] == 1),
                    Field(SettingEncoding.TrimPrecisionLowEnd, 4, 0, 16, d => d["PCD"] == 1),
                    Field(SettingEncoding.TrimPrecisionHighEnd277, 6, 0, 16, d => d["PCD"] == 1),
                    Field(SettingEncoding.TrimPrecisionLowEnd277, 8, 0, 16, d => d["PCD"] == 1),
                    Field(SettingEncoding.NecPhaseLoadType, 10, d => d["PCD"] == 1),
                },
                PoleMasterLength = outputs.PoleMasterLength,
                PoleMaster = outputs.PoleMaster,
            };

            return new[] { outputs, buttons, graphic, bridges, air };
        }

        /// <summary>
        /// The settings layout of the family of the given defines, or null for devices without
        /// settings.
        /// </summary>
        private static SettingLayout FindSettingLayout(DefaultDictionary<string, int> defines)
        {
            return System.Array.Find(GetSettingLayouts(), l => l.Matches(defines));
        }

        /// <summary>
        /// Builds the binding of every field of every layout, for each pole, with the rule that
        /// selects it: the device belongs to the family, has that many poles and has the feature.
        /// A format key's bindings are the ones whose rules match its defines.
        /// </summary>
        private static SchemeMaskFormatRuleProcessor<SettingBindingWithPole> GetBindingRules()
        {
            var rules = new SchemeMaskFormatRuleProcessor<SettingBindingWithPole>();

            foreach (var layout in GetSettingLayouts())
            {
                var family = layout;
                AddDeviceBindings(rules, family, family.DeviceStandard);
                AddPoleBindings(rules, family, family.PoleStandard, SchemeMaskLength + family.DeviceStandardLength, family.PoleStandardLength);
                AddDeviceBindings(rules, family, family.DeviceMaster);
                AddPoleBindings(rules, family, family.PoleMaster, SchemeMaskLength + family.DeviceMasterLength, family.PoleMasterLength);
            }

            return rules;
        }

        /// <summary>
        /// Device-wide fields belong to pole 0, as the app writes them (the trims) and as
        /// SettingFieldWithPole names them.
        /// </summary>
        private static void AddDeviceBindings(SchemeMaskFormatRuleProcessor<SettingBindingWithPole> rules, SettingLayout family, LayoutField[] fields)
        {
            foreach (var field in fields)
            {
                var feature = field.Feature;
                rules.Add(new SettingBindingWithPole(field.Encoding, 0, SchemeMaskLength + field.Offset, field.StartBit, field.BitLength),
                    d => family.Matches(d) && feature(d));
            }
        }

        private static void AddPoleBindings(SchemeMaskFormatRuleProcessor<SettingBindingWithPole> rules, SettingLayout family, LayoutField[] fields,
            int firstPoleByte, int poleLength)
        {
            for (var pole = 1; pole <= MaxPoles; pole++)
            {
                var poleNumber = pole;
                foreach (var field in fields)
                {
                    var feature = field.Feature;
                    var startByte = firstPoleByte + (poleNumber - 1) * poleLength + field.Offset;
                    rules.Add(new SettingBindingWithPole(field.Encoding, poleNumber, startByte, field.StartBit, field.BitLength),
                        d => family.Matches(d) && d["POLES"] >= poleNumber && feature(d));
                }
            }
        }
    }
}
