/*
 * Holds the shared registries and display text that the settings code looks up by key: format keys
 * by integer, fields, virtual fields and bindings by SettingEncoding, plus two ordered transform
 * lists and a processor for binding rules. Every registry is created empty when the type is first
 * used, so lookups find only what has been added to them by that point. Descriptions maps each
 * SettingType to the label shown for it. Static fields in this part start up in the order written,
 * but the C# language gives no fixed order between the parts of a partial class, so a field here
 * should not depend on a static field set in another part.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System;
using ZalviRen.Utils.Collections;

namespace ZalviRen.nLight.SensorNet.Settings
{
	public static partial class SettingHelper
	{
		/// <summary>
		/// Keyed by int rather than by SettingEncoding, unlike the field and binding registries
		/// below. Being readonly stops the reference from being swapped, but it does not stop the
		/// contents from being changed.
		/// </summary>
		internal static readonly KeyedCollection<int, SettingFormatKey> SettingFormatKeys = new KeyedCollection<int, SettingFormatKey>();
		/// <summary>
		/// StandardFields and GlobalFields share the same key and value types, so a SettingEncoding
		/// can have an entry in each. A lookup has to pick the right collection.
		/// </summary>
		internal static readonly KeyedCollection<SettingEncoding, SettingField> StandardFields = new KeyedCollection<SettingEncoding, SettingField>();
		internal static readonly KeyedCollection<SettingEncoding, SettingField> GlobalFields = new KeyedCollection<SettingEncoding, SettingField>();
		/// <summary>
		/// Holds VirtualSettingField values rather than SettingField values, so it cannot be merged
		/// with the two registries above without a type change.
		/// </summary>
		internal static readonly KeyedCollection<SettingEncoding, VirtualSettingField> VirtualFields = new KeyedCollection<SettingEncoding, VirtualSettingField>();
		/// <summary>
		/// The only registry here that is not a keyed collection or list, so its entries are
		/// reached through the processor's own API rather than by key.
		/// </summary>
		internal static readonly SchemeMaskFormatRuleProcessor<SettingBindingWithPole> BindingRules = new SchemeMaskFormatRuleProcessor<SettingBindingWithPole>();
		internal static readonly KeyedCollection<SettingEncoding, SettingBinding> GlobalBindings = new KeyedCollection<SettingEncoding, SettingBinding>();
		/// <summary>
		/// List keeps insertion order, so when entries are added decides where each transform sits.
		/// A plain List is not safe for writes from more than one thread at once.
		/// </summary>
		internal static readonly List<SettingTransformWithInverse> ParsingTransforms = new List<SettingTransformWithInverse>();
		internal static readonly List<SettingTransformWithInverse> EncodingTransforms = new List<SettingTransformWithInverse>();
		/// <summary>
		/// Public const values are copied into any assembly that uses them when it is compiled, so
		/// changing this text needs those callers to be rebuilt too.
		/// </summary>
		public const string InvalidSettingValueString = "Invalid value";
		private const int MaxKnownVersion = 1;

		#region Convenience Collections

		#region Descriptions

		/// <summary>
		/// The field is public and not readonly, so other code can change entries or replace the
		/// whole dictionary. A SettingType with no entry throws KeyNotFoundException through the
		/// indexer, so use TryGetValue where coverage is not certain. Texts may repeat: both
		/// DefaultOccupancyState and ImmediateOccupancyState map to "Occupied". Keys may not
		/// repeat, because the collection initializer calls Add, and adding a duplicate key throws
		/// during static setup and makes the whole class unusable.
		/// </summary>
		public static Dictionary<SettingType, string> Descriptions = new Dictionary<SettingType, string>() { 

			{ SettingType.BatteryMonitoring, "Battery Monitoring" },
			{ SettingType.DefaultOccupancyGroup, "Occupancy Group" },
			{ SettingType.DefaultOccupancyState, "Occupied" },
			{ SettingType.DefaultOccupancyTime, "Occupancy Timeout" },
			{ SettingType.DefaultOccupancyTrigger, "Occupancy Trigger" },
			{ SettingType.DefaultRelayOffLevel, "Relay OFF Level" },
			{ SettingType.DefaultRelayOffFallTime, "Relay OFF Fade Time" },
			{ SettingType.DefaultRelayOnFIFade, "Relay ON Fade Time" },
			{ SettingType.DefaultRelayOnLevel, "Relay ON Level" },
			{ SettingType.DefaultRelayOnRiseTime, "Relay ON Rise Time" },
			{ SettingType.DefaultVacancyTime, "Vacancy Timeout" },
			{ SettingType.DefaultVacancyTrigger, "Vacancy Trigger" },
			{ SettingType.DimmingThreshold_EDLook, "Fade-On Threshold" },
			{ SettingType.DimmingThreshold_EDDim, "Dim Threshold" },
			{ SettingType.DownlinkDisable, "Downlink Disable" },
			{ SettingType.EventLogMaxCount, "Event Log Max Count" },
			{ SettingType.FixedRelayPositionLevel, "Fixed Relay Position Level" },
			{ SettingType.FixedRelayPositionTime, "FixedRelayPositionTime" },
			{ SettingType.ForcedFlushEnable, "Forced Flush" },
			{ SettingType.GlobalScanMode, "Global Scan Mode" },
			{ SettingType.HeartBeatTime, "Heartbeat Interval" },
			{ SettingType.HighEndTrimPercent, "High End Trim Percent" },
			{ SettingType.HoldOffTime, "Hold Off Time" },
			{ SettingType.ImmediateOccupancyState, "Occupied" },
			{ SettingType.LightSourceType, "Lighting Source" },
			{ SettingType.LoadPanel0, "Load Panel 0" },
			{ SettingType.LoadPanel1, "Load Panel 1" },
			{ SettingType.LoadPanel2, "Load Panel 2" },
			{ SettingType.LoadPanel3, "Load Panel 3" },
			{ SettingType.LoadPanel4, "Load Panel 4" },
			{ SettingType.LoadPanel5, "Load Panel 5" },
			{ SettingType.LoadPanel6, "Load Panel 6" },
			{ SettingType.LoadPanel7, "Load Panel 7" },
			{ SettingType.LoadPanel8, "Load Panel 8" },
			{ SettingType.LoadPanel9, "Load Panel 9" },
			{ SettingType.LoadPanel10, "Load Panel 10" },
			{ SettingType.LoadPanel11, "Load Panel 11" },
			{ SettingType.LoadPanel12, "Load Panel 12" },
			{ SettingType.LoadPanel13, "Load Panel 13" },
			{ SettingType.LoadPanel14, "Load Panel 14" },
			{ SettingType.LoadPanel15, "Load Panel 15" },
			{ SettingType.LoadsOnScanDisable, "Loads On Scan Disable" },
			{ SettingType.LowEndTrimPercent, "Low End Trim Percent" },
			{ SettingType.ManualOverrideDelay, "Manual Override Delay" },
			{ SettingType.ManualOverrideState, "Manual Override State" },
			{ SettingType.ManualOverrideTime, "Manual Override Time" },
			{ SettingType.NetworkChannel, "Network Channel" },
			{ SettingType.NetworkID, "Network ID" },
			{ SettingType.NodeType, "Device Type" },
			{ SettingType.OccupancyDisable, "Occupancy Disable" },
			{ SettingType.PhotocellMode, "Photocell Mode" },
			{ SettingType.PhotocellRelayOffFadeTime, "Daylight Relay OFF Fade Time" },
			{ SettingType.PhotocellRelayOffLevel, "Daylight Relay OFF Level" },
			{ SettingType.PhotocellRelayOnFadeTime, "Daylight Relay ON Fade Time" },
			{ SettingType.PhotocellRelayOnLevel, "Daylight Relay ON Level" },
			{ SettingType.PhotocellSetPoint, "Daylight Setpoint" },
			{ SettingType.PhotocellTestLimit, "Daylight High Limit" },
			{ SettingType.PhotocellTimeConstant, "Daylight Time Constant" },
			{ SettingType.PhotocellTrimRate, "Daylight Trim Rate" },
			{ SettingType.PhotocellTrimThreshold, "Daylight Trim Threshold" },
			{ SettingType.PhotocellType, "Photocell Type" },
			{ SettingType.RestartNetwork, "Restart Network" },
			{ SettingType.RestartNode, "Restart Node" },
			{ SettingType.ManualOverrideTimeAfterManualLow, "Manual Override Time After Manual Low" },
			{ SettingType.SecondsSinceLastHeartBeat, "Seconds Since Last HeartBeat" },
			{ SettingType.SensorGroupBindAll, "Bind All to Sensor Group" },
			{ SettingType.SensorMode, "Sensor Mode" },
			{ SettingType.StartupBlinks, "Startup Blinks" },
			{ SettingType.StartupMode, "Startup Mode" },
			{ SettingType.TimeZone, "Time Zone" },
			{ SettingType.UnbindAll, "Unbind All from Switch Group" },
			{ SettingType.VacancyDisable, "Vacancy Disable" },
			{ SettingType.SensorStatus, "Sensor Status"},
			{ SettingType.SensorEvents, "Sensor Events" },
			{ SettingType.SensorDiagnostics, "Sensor Diagnostics" },
			{ SettingType.Photocelllookup, "PhotocelllookupTable" },
			{ SettingType.OBSsensitivity, "OBSsensitivity" },
			{ SettingType.SensorLedBlinkFrequency, "BlinkFrequency" },
			{ SettingType.SensorLedBlinkDuration, "BlinkDuration" },
			{ SettingType.SensorLedBlinkEdge, "BlinkEdgeSensitivity" },
			
			{ SettingType.PirPacketTimeWindow, "PIR Packet Time Window" },
			{ SettingType.AudioPacketTimeWindow, "Audio Packet Time Window" },
			{ SettingType.PerSlotPirPacketTimeWindows, "Per Slot PIR Packet Time Windows" },
			{ SettingType.PerSlotAudioPacketTimeWindows, "Per Slot Audio Packet Time Windows" },
			{ SettingType.EllipseCalibrationParameters, "Sensor Node Localizer" },
			
		};

		#endregion

		#endregion
	}
}
