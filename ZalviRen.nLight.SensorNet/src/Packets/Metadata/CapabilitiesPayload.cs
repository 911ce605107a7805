using System;
using System.Collections.Generic;
using System.Linq;
using ZalviRen.nLight.SensorNet.Capabilities;
using ZalviRen.nLight.SensorNet.Settings;
using ZalviRen.Utils.Bits;
using ZalviRen.Utils.Collections;
using ZalviRen.nLight.SensorNet.Packets.Settings;

namespace ZalviRen.nLight.SensorNet.Packets.Metadata {
	public class CapabilitiesPayload : ImmutableBinaryChunk {

		public const int MaxKnownFormatVersion = 1;

		public CapabilitiesPayload(byte[] payloadBytes) : base(payloadBytes, true) {
		}

		public CapabilitiesPayload(ArraySegment<byte> payloadSegment) : base(payloadSegment, true) {
		}

		public CapabilitiesPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1) : base(chunk, offset, count, false) {
		}

		protected CapabilitiesPayload(byte[] payloadBytes, bool untrustedInputSource) : base(payloadBytes, untrustedInputSource) {
		}

		#region Accessors

		/// <summary>
		/// Check whether this capabilites payload is empty, indicating no special capabilies.
		/// </summary>
		/// <value><c>true</c> if this instance is empty; otherwise, <c>false</c>.</value>
		public bool IsEmpty {
			// Zero or one byte (a bare format version byte) counts as having no capabilities.
			get { return Length < 2; }
		}

		/// <summary>
		/// Check whether this instance is malformed, based on the structure specified in the format version.
		/// </summary>
		/// <value><c>true</c> if this instance is malformed; otherwise, <c>false</c>.</value>
		public bool IsMalformed {
			get {
				try {
					// Parses with exceptions on, so any FormatException from the key/value parser
					// marks the payload as malformed.
					GetValues(false);
					return false;
				} catch(FormatException) {
					return true;
				}
			}
		}

		/// <summary>
		/// Gets the format version of this payload.
		/// </summary>
		/// <value>The format version, or -1 if the payload has no bytes.</value>
		public int FormatVersion {
			get { return Length != 0 ? this[0] : -1; }
		}

		/// <summary>
		/// Whether this payload is a future format version not supported by the current application.
		/// </summary>
		/// <value><c>true</c> if is future format; otherwise, <c>false</c>.</value>
		public bool IsFutureFormat {
			get { return FormatVersion > MaxKnownFormatVersion; }
		}

		public List<CapabilityValue> GetValues(bool ignoreFormatExceptions = true) {
			List<CapabilityValue> capabilities = new List<CapabilityValue>();
			if(IsEmpty) {
				return capabilities;
			}
			// A version newer than MaxKnownFormatVersion cannot be parsed, so it reports no
			// capabilities rather than misreading them.
			if(IsFutureFormat) {
				return capabilities;
			}

			if(FormatVersion == 0) {
				// Version 0 is a fixed 3-byte layout: version, tracking pole count, broadcast pole
				// count. A zero count means absent.
				if(this[1] > 0) {
					capabilities.Add(new CapabilityValue(CapabilityType.TrackingPoleCount, this[1]));
				}
				if(Length > 2 && this[2] > 0) {
					capabilities.Add(new CapabilityValue(CapabilityType.BroadcastPoleCount, this[2]));
				}
				return capabilities;
			}

			try {
				KeyValueParser.Capabilities.Parse(
					Segment,
					(key, value) => 
					capabilities.Add(new CapabilityValue((CapabilityType) key, value))
				);
			} catch(FormatException) {
				// By default a parse error keeps whatever pairs were read before the failure.
				if(!ignoreFormatExceptions) {
					throw;
				}
			}

			/*
			 * TrackingPoleCount could be set to zero on certain "homed" sensors, leading
			 * to None() groupings. By ignoring 0s, ProcessorMetadata will now not get any of those two fields,
			 * allowing it to rely on settings alone to "infer" the right values.
			 */

			capabilities.RemoveAll(c =>
				(c.Type == CapabilityType.TrackingPoleCount && c.GetValueInt32() == 0) ||
				(c.Type == CapabilityType.BroadcastPoleCount && c.GetValueInt32() == 0) ||
				(c.Type == CapabilityType.IsWiFi && c.GetValueInt32() == 0)
			);
			return capabilities;
		}

		/// <summary>
		/// Gets the values of the payload payload plus all relevant setting capability values, inferred
		/// from current settings.
		/// </summary>
		/// <returns>ALL effective capability values, known from the payload and inferred from current settings.</returns>
		public List<CapabilityValue> GetOrInferValues(SettingFormatKey settingFormatKey) {
			// Create a list to store the setting values.
			var settingFields = new List<SettingValue>();
			// Iterate the potential values for setting bindings from the format key.
			foreach(var binding in settingFormatKey.GetPotentialSettingBindings(DataFieldNamespace.StandardSettings)) {
				// Use the first option that is not the default option
				var option = binding.Options.Find(o => !o.IsDefaultOption);
				// Create a new simple value, which stores a byte array.
				var simpleValue = new SimpleSettingValue(binding.FieldWithPole, option.BinaryValue);
				// Add the setting value to our temporary latest settings.
				settingFields.Add(simpleValue);
			}
			var latestSettings = SettingsPayload.FromValues(DataFieldNamespace.StandardSettings, settingFormatKey, settingFields);
			return GetOrInferValues(latestSettings);
		}

		/// <summary>
		/// Gets the values of the payload payload plus all relevant setting capability values, inferred
		/// from current settings.
		/// </summary>
		/// <returns>ALL effective capability values, known from the payload and inferred from current settings.</returns>
		public List<CapabilityValue> GetOrInferValues(SettingsPayload currentSettings) {
			var values = GetValues();

			// The following settings really imply the existence of certain capabilities
			#region Build-up values with channel channels

			/* NOTE
			 * 
			 * Devices that report no capabilities at all get their tracking and broadcast
			 * pole counts inferred from the pole counts expected by the format key used to
			 * interpret the device's settings.
			 */
			if(values.Count == 0) {
				// Only pole counts above zero are added, matching the rule that zero counts are
				// dropped in GetValues.
				int trackingPoleCount = currentSettings.SettingFormatKey.ExpectedTrackingPoleCount;
				if(trackingPoleCount > 0) {
					values.Add(new CapabilityValue(CapabilityType.TrackingPoleCount, (byte) trackingPoleCount));
				}
				int broadcastPoleCount = currentSettings.SettingFormatKey.ExpectedBroadcastPoleCount;
				if(broadcastPoleCount > 0) {
					values.Add(new CapabilityValue(CapabilityType.BroadcastPoleCount, (byte) broadcastPoleCount));
				}
			} else if(values.Exists(c => c.Type == CapabilityType.TrackingPoleCount ||
			                       c.Type == CapabilityType.BroadcastPoleCount)) {
				values.Add(new CapabilityValue(CapabilityType.SupportsGlobals)); // if the device has poles, then it has global channels.
			}
			#endregion Build-up values with poles channels

			#region Make up for lack of explicit IDKD

			// When the device gives no MaxIdentifierKnownToDevice, it becomes the highest
			// capability ID present that is not above MaxIdentifierKnownToSensorView. Legacy
			// capabilities from the format key are added after this, so they do not raise it.
			if(!values.Exists(c=> c.Type == CapabilityType.MaxIdentifierKnownToDevice)) {
				if(values.Count > 0) {
					int highestNumberedCapabilityKnown = CollectionHelper.Max(values
						.ConvertAll(c => (int) c.Type, c => (int) c.Type <= CapabilityField.MaxIdentifierKnownToSensorView)
						.ToArray());
					values.Add(new CapabilityValue(CapabilityType.MaxIdentifierKnownToDevice, 
					                               (byte)highestNumberedCapabilityKnown));
				}

				// Capabilities that used to be inferred w/ independent strategies are
				// hard-coded for various pre-IDKD firmwares.
				var legacyCapabilitiesFromSetting = currentSettings.SettingFormatKey.LegacyCapabilities;
				foreach(var legacyCapability in legacyCapabilitiesFromSetting) {
					values.Add(new CapabilityValue(legacyCapability));
				}

				// Re-sorts by type, since the inferred and legacy entries were appended out of
				// order.
				values.Sort((a, b) => a.Type.CompareTo(b.Type));
			}

			#endregion Make up for lack of explicit IDKD

			#region Make up for lack of Connection Type (ID 16)

			// When the connection type is missing, it becomes NWiFi if IsWiFi is present and Wired
			// otherwise. IsWiFi with value 0 was already removed in GetValues.
			if(!values.Exists(c=> c.Type == CapabilityType.ConnectionType)) {
				ConnectionType connectionType;
				if(values.Exists(c => c.Type == CapabilityType.IsWiFi)) {
					connectionType = ConnectionType.NWiFi;
				} else {
					connectionType = ConnectionType.Wired;
				}
				values.Add(new CapabilityValue(CapabilityType.ConnectionType, (byte) connectionType));
			}

			#endregion Make up for lack of Connection Type (ID 16)

			#region Make up for lack of higher-level/synthetic capabilities

			// Has Output
			if(values.Exists(c => c.Type == CapabilityType.HasRelay ||
			                c.Type == CapabilityType.IsDimmable ||
			                c.Type == CapabilityType.TrackingPoleCount)) {
				values.Add(new CapabilityValue(CapabilityType.HasOutput));
			}

			// Supports Screen Saver
			if(values.Exists(c => c.Type == CapabilityType.IsGraphicWallPod || 
			                c.Type == CapabilityType.IsGateway2Screen)) {
				values.Add(new CapabilityValue(CapabilityType.SupportsScreenSaver));
			}

			// Supports Relay Load
			if(values.Exists(c => c.Type == CapabilityType.HasRelay || c.Type == CapabilityType.HasSleepMode)) {
				values.Add(new CapabilityValue(CapabilityType.SupportsRelayLoad));
			}

			// Supports Relay and Dimmer
			if(values.Exists(c => c.Type == CapabilityType.HasRelay || c.Type == CapabilityType.HasSleepMode ||
				c.Type == CapabilityType.IsDimmable)) {
				values.Add(new CapabilityValue(CapabilityType.SupportsRelayAndDimmer));
			}

			// Supports Arbitrary Switch Broadcast
			if(values.Exists(c => c.Type == CapabilityType.IsSwitch)) {
				if(!values.Exists(c=> c.Type == CapabilityType.IsGraphicWallPod)) {
					values.Add(new CapabilityValue(CapabilityType.SupportsArbitrarySwitchBroadcast));
				}
			}

			// Wireless
			CapabilityValue connectionTypeEntry = values.Find(c => c.Type == CapabilityType.ConnectionType);
			// Always found here, because the step above adds a ConnectionType when none exists.
			if(connectionTypeEntry != null) {
				ConnectionType connectionType = (ConnectionType) connectionTypeEntry.GetValueInt32();
				if(connectionType == ConnectionType.NWiFi || connectionType == ConnectionType.Adura) {
					values.Add(new CapabilityValue(CapabilityType.IsWireless));
				}				
			}

			// Supports Super Channels
			if(values.Exists(c => c.Type == CapabilityType.SupportsGlobals || 
							  c.Type == CapabilityType.NLightAirApiVersion)) {
				values.Add(new CapabilityValue(CapabilityType.SupportsSuperChannels));
			}
			#endregion Make up for lack of higher-level/synthetic capabilities

			return values;
		}

		/// <returns> The value. </returns>
		/// <param name="type"> Type. </param>
		public CapabilityValue GetValue(CapabilityType type) {
			// Parses the whole payload again on every call and returns null when the type is
			// absent.
			return GetValues().Find(v => v.Type == type);
		}

		#endregion

		#region Factory methods

		/// <summary>
		/// Create a CapabilitiesPayload using the known capabilities on a given settings format key.
		/// </summary>
		/// <returns>Newly constructed payload</returns>
		/// <param name="settingFormatKey"> The settings format key from which to create the CapabilityPayload.</param>
		public static CapabilitiesPayload FromSettingFormatKey(SettingFormatKey settingFormatKey) {
			// An empty payload makes GetValues return nothing, so every value comes from inference
			// on the format key.
			var capabilitiesPayload = new CapabilitiesPayload(new byte[0], false);
		    return FromValues(capabilitiesPayload.GetOrInferValues(settingFormatKey));
		}

		public static CapabilitiesPayload FromValues(IEnumerable<CapabilityValue> values) {
			return FromValues(MaxKnownFormatVersion, values);
		}

		/// <returns>Newly constructed payload</returns>
        /// <param name="values"> A sequence of capability value specifications. </param>
        public static CapabilitiesPayload FromValues(int formatVersion, IEnumerable<CapabilityValue> values) {
            if(formatVersion > MaxKnownFormatVersion) {
                throw new NotSupportedException("Unsupported format version");
            }
            // Values are emitted in ascending type order; version 0 relies on this order to stop
            // at the first type that is not a pole count.
            IList<CapabilityValue> sortedValues = values.Sorted(v => (int) v.Type, false);

			if(formatVersion == 0) {
				// Version 0 is version byte 0 plus two count slots. The capability type value is
				// used directly as the array index, so those two types must map to indexes 1 and
				// 2.
				var capabilitiesPayload = new byte[3];
				// Assumption: Capabilities are sorted by their type/ID, which matches what the AP requires.
				foreach(var capability in sortedValues) {
					if(capability.Type == CapabilityType.IsDevice) {
						continue;
					}
					if(capability.Type != CapabilityType.TrackingPoleCount && capability.Type != CapabilityType.BroadcastPoleCount) {
						break;
					}
					capabilitiesPayload[(int) capability.Type] = (byte) capability.GetValueInt32();
				}
				return new CapabilitiesPayload(capabilitiesPayload, false);
			}

            var payloadParts = new List<System.Collections.Generic.IList<byte>>() {
                new byte[] { (byte) formatVersion } // 1. Version
            };

            // 2. Capabilities
			foreach(CapabilityValue capability in sortedValues) {
				// IDs 192 and above stay local and are never serialised.
				if((int) capability.Type >= 192) {
					// These are "virtual" capabilities injected for configuration a control/sensors, and they are not
					// sent over the air
					continue;
				}
				payloadParts.Add(new byte[] {(byte) capability.Type});
				// Flag-style capabilities are written as their ID byte only, with no value bytes.
				if(capability.Field.BitLength <= 0) {
					// Don't emit additional value bytes if not required
					continue;
				}

				var capabilityValueBytes = new byte[capability.Field.Length];
				capability.Field.WriteToBytes(capability.GetValueInt32(), capabilityValueBytes);
				payloadParts.Add(capabilityValueBytes);
			}

            return new CapabilitiesPayload(payloadParts.ToArray().FlattenList(), false);
        }

		#endregion

		/// <summary>
		/// Determines whether this instance has a capability of the specified type.
		/// </summary>
		/// <returns><c>true</c> if this instance has the value with the specified type; otherwise, <c>false</c>.</returns>
		/// <param name="type">Capability type.</param>
		public bool HasValue(CapabilityType type) {
			return GetValue(type) != null;
		}
	}
}
