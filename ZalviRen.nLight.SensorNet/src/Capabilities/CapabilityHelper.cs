/*
 * Builds one shared rule set that maps legacy named flags to capability fields. Each rule pairs a
 * CapabilityField with a predicate that reads named values through a string indexer. The set is
 * built once, when the static field is initialized.
 */
using ZalviRen.nLight.SensorNet.Settings;
using ZalviRen.Utils.Collections;

namespace ZalviRen.nLight.SensorNet.Capabilities
{
	static class CapabilityHelper
	{
		static SchemeMaskFormatRuleProcessor<CapabilityField> GetLegacyRules()
		{
			var rules = new SchemeMaskFormatRuleProcessor<CapabilityField>();
			rules.Add(new CapabilityField(CapabilityType.HasOccupancySensor), d => d["PIR"] == 1);
			rules.Add(new CapabilityField(CapabilityType.HasPhotocell), d => d["PHOTOCELL"] == 1);
			rules.Add(new CapabilityField(CapabilityType.IsDimmable), d => d["DIMMING"] == 1);
			rules.Add(new CapabilityField(CapabilityType.HasRelay), d => d["RELAY"] == 1);
			rules.Add(new CapabilityField(CapabilityType.IsSwitch), d => d["SWBROADCASTER"] == 1 || d["NPODGFX"] == 1);
			rules.Add(new CapabilityField(CapabilityType.HasCurrentSensing), d => d["PSENSE"] == 1);
			rules.Add(new CapabilityField(CapabilityType.HasSleepMode), d => d["NIOLED"] == 1);
			// Global photocell broadcast requires DASH_P set while DIMMING and DUO are both clear,
			// so DASH_P=1 with DIMMING=1 does not qualify.
			rules.Add(new CapabilityField(CapabilityType.CanBroadcastGlobalPhotocell), d => d["DASH_P"] == 1 && d["DIMMING"] == 0 && d["DUO"] == 0);
			// Unlike the other rules, any one of three flags satisfies this one.
			rules.Add(new CapabilityField(CapabilityType.SupportsRelayAndDimmer), d => d["RELAY"] == 1 || d["DIMMING"] == 1 || d["HASSLEEPMODE"] == 1);
			return rules;
		}

		internal static readonly SchemeMaskFormatRuleProcessor<CapabilityField> LegacyRules = GetLegacyRules();
	}
}
