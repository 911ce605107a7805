using System;
using ZalviRen.Utils.Collections;
using FormatKeyIds = ZalviRen.nLight.SensorNet.Settings.SettingFormatKeys;

namespace ZalviRen.nLight.SensorNet.Settings
{
    public static partial class SettingHelper
    {
        /// <summary>
        /// The most poles (outputs or buttons) a settings layout has.
        /// </summary>
        private const int MaxPoles = 8;

        /// <summary>
        /// The scheme of the nLight AIR fixtures and sensors, and their format keys: a 0-10V
        /// fixture, a phase-cut fixture, a one-pole occupancy and daylight sensor and a one-button
        /// switch.
        /// </summary>
        private const int AirScheme = 0x1C;
        private const int AirDimmingFixture = 0x1C01;
        private const int AirPhaseCutFixture = 0x1C02;
        private const int AirSensor = 0x1C03;
        private const int AirSwitch = 0x1C04;

        /// <summary>
        /// The settings version of every format key below.
        /// </summary>
        private const int LayoutSettingsVersion = 1;

        /// <summary>
        /// The supported format keys, each with the symbols of its hardware (the ones the
        /// capability, status and binding rules read) and its pole count. The payload lengths
        /// follow from the layout of the key's family.
        /// </summary>
        private static KeyedCollection<int, SettingFormatKey> GetNewAndLegacySettingFormatKeys()
        {
            var keys = new KeyedCollection<int, SettingFormatKey>(k => k.Type);

            // Sensors and outputs
            keys.Add(MakeLayoutKey(FormatKeyIds.NCMR2P, 2, "PIR", "SENSOR", "RELAY", "OUTPUTS", "TWOPOLE", "TWOP"));
            keys.Add(MakeLayoutKey(FormatKeyIds.NCMR2PPhotocell, 2, "PIR", "PHOTOCELL", "SENSOR", "RELAY", "OUTPUTS", "TWOPOLE", "TWOP"));
            keys.Add(MakeLayoutKey(FormatKeyIds.PP16, 1, "RELAY", "OUTPUTS", "PP"));
            keys.Add(MakeLayoutKey(FormatKeyIds.PS80, 1, "RELAY", "OUTPUTS", "PP"));
            keys.Add(MakeLayoutKey(FormatKeyIds.PCD, 1, "RELAY", "DIMMING", "OUTPUTS", "PCD"));
            keys.Add(MakeLayoutKey(FormatKeyIds.Panel, 2, "PANEL", "RELAY", "DIMMING", "OUTPUTS", "DUAL_DIM"));
            keys.Add(MakeLayoutKey(FormatKeyIds.EPPIM, 1, "RELAY", "OUTPUTS"));
            keys.Add(MakeLayoutKey(FormatKeyIds.EPS60, 1, "RELAY", "DIMMING", "OUTPUTS"));
            keys.Add(MakeLayoutKey(FormatKeyIds.Term, 1, "OUTPUTS"));

            // nLight AIR fixtures and sensors
            keys.Add(MakeLayoutKey(AirDimmingFixture, 1, "RELAY", "DIMMING", "OUTPUTS"));
            keys.Add(MakeLayoutKey(AirPhaseCutFixture, 1, "RELAY", "DIMMING", "OUTPUTS", "PCD"));
            keys.Add(MakeLayoutKey(AirSensor, 1, "PIR", "PHOTOCELL", "SENSOR", "RELAY", "OUTPUTS"));
            keys.Add(MakeLayoutKey(AirSwitch, 1, "SWBROADCASTER"));

            // IO devices
            keys.Add(MakeLayoutKey(FormatKeyIds.StandardIO, 1, "IO", "SWBROADCASTER"));
            keys.Add(MakeLayoutKey(FormatKeyIds.IOLED, 1, "IO", "NIOLED", "DIMMING", "HASSLEEPMODE", "OUTPUTS"));
            keys.Add(MakeLayoutKey(FormatKeyIds.OneSceneIO, 1, "IO", "SWBROADCASTER"));
            keys.Add(MakeLayoutKey(FormatKeyIds.OneSceneIONormallyLowInput, 1, "IO", "SWBROADCASTER"));
            keys.Add(MakeLayoutKey(FormatKeyIds.OneSceneIOKnockOut, 1, "IO", "SWBROADCASTER"));

            // Wall pods and scene selectors
            keys.Add(MakeLayoutKey(FormatKeyIds.MechanicalWallPod2L, 2, "SWBROADCASTER"));
            keys.Add(MakeLayoutKey(FormatKeyIds.MechanicalWallPod4L, 4, "SWBROADCASTER"));
            keys.Add(MakeLayoutKey(FormatKeyIds.VirtualWallPod, 4, "SWBROADCASTER"));
            keys.Add(MakeLayoutKey(FormatKeyIds.MechanicalWallPod4P, 4, "SWBROADCASTER", "NPODM4P"));
            keys.Add(MakeLayoutKey(FormatKeyIds.StandardSceneSelector, 4, "SWBROADCASTER", "SCENESCHEME"));
            keys.Add(MakeLayoutKey(FormatKeyIds.IOX, 4, "SWBROADCASTER", "SCENESCHEME"));
            keys.Add(MakeLayoutKey(FormatKeyIds.MechanicalSceneSelector1S, 1, "SWBROADCASTER", "SCENESCHEME", "NPODM1S"));
            keys.Add(MakeLayoutKey(FormatKeyIds.MechanicalSceneSelector2S, 2, "SWBROADCASTER", "SCENESCHEME", "NPODM2S"));
            keys.Add(MakeLayoutKey(FormatKeyIds.MechanicalSceneSelector2SB, 2, "SWBROADCASTER", "SCENESCHEME", "NPODM2S"));
            keys.Add(MakeLayoutKey(FormatKeyIds.MechanicalSceneSelector4S, 4, "SWBROADCASTER", "SCENESCHEME"));
            keys.Add(MakeLayoutKey(FormatKeyIds.MechanicalSceneSelector4SB, 4, "SWBROADCASTER", "SCENESCHEME"));
            keys.Add(MakeLayoutKey(FormatKeyIds.MechanicalSceneSelector4SDX, 4, "SWBROADCASTER", "SCENESCHEME", "NPODM4PDX"));
            keys.Add(MakeLayoutKey(FormatKeyIds.MechanicalSceneSelector2SDX, 2, "SWBROADCASTER", "SCENESCHEME", "NPODM2S"));

            // Graphic wall pods
            keys.Add(MakeLayoutKey(FormatKeyIds.GraphicWallPod, 4, "NPODGFX"));
            keys.Add(MakeLayoutKey(FormatKeyIds.Gateway2Screen, 4, "NPODGFX"));

            // Bridges and gateways
            keys.Add(MakeLayoutKey(FormatKeyIds.Wired8PortBridge, 8));
            keys.Add(MakeLayoutKey(FormatKeyIds.Wired4PortBridge, 4));
            keys.Add(MakeLayoutKey(FormatKeyIds.Gateway1, 1));
            keys.Add(MakeLayoutKey(FormatKeyIds.Gateway2, 1));
            keys.Add(MakeLayoutKey(FormatKeyIds.Gateway3, 1));

            return keys;
        }

        /// <summary>
        /// Makes the format key of <paramref name="type"/> with a POLES define, its symbols and the
        /// payload lengths of its family's layout (just the scheme and mask for a family without
        /// settings).
        /// </summary>
        private static SettingFormatKey MakeLayoutKey(Int32 type, Int32 poles, params String[] symbols)
        {
            var defines = new DefaultDictionary<String, Int32>();
            defines["POLES"] = poles;

            var layoutDefines = new DefaultDictionary<String, Int32>();
            layoutDefines["SCHEME"] = type >> 8;
            var layout = FindSettingLayout(layoutDefines);

            var standardLength = layout == null ? SchemeMaskLength : layout.GetStandardLength(poles);
            var masterLength = layout == null ? SchemeMaskLength : layout.GetMasterLength(poles);

            return MakeSettingFormatKey(type, LayoutSettingsVersion, standardLength, masterLength, defines, symbols);
        }
    }
}
