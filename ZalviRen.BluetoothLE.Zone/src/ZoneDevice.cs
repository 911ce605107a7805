using ZalviRen.nLight;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Capabilities;
using ZalviRen.nLight.SensorNet.Channels;
using ZalviRen.nLight.SensorNet.Packets.Metadata;
using ZalviRen.nLight.SensorNet.Packets.Redbox;
using ZalviRen.nLight.SensorNet.Packets.Settings;
using ZalviRen.nLight.SensorNet.Scenes;
using ZalviRen.nLight.SensorNet.Settings;
using System;
using System.Collections.Generic;

namespace ZalviRen.BluetoothLE.Zone
{
	/// <summary>
	/// Represents a HALO Zone Device.
	/// </summary>
	public class ZoneDevice
	{
		// cache these payloads, since we want to mutate protected state.
		private CapabilitiesPayload _capabilitiesPayload;
		private SettingsPayload _defaultSettingsPayload;

		// inferred from capabilities payload and default settings payload
		private List<CapabilityValue> _capabilities;

		/// <summary>
		/// Initializes a new instance of the <see cref="ZalviRen.BluetoothLE.Zone.ZoneDevice"/>
		/// class.
		/// </summary>
		/// <param name="deviceId">The device identifier.</param>
		public ZoneDevice(DeviceId deviceId)
		{
			DeviceId = deviceId;
		}

		/// <summary>
		/// Gets the device identifier (BLE specific).
		/// </summary>
		public DeviceId DeviceId { get; private set; }

		/// <summary>
		/// Gets or sets the user label and firmware number.
		/// </summary>
		/// <remarks>Contains [0xE0] User Label and [0xE2] Firmware Number entries.</remarks>
		public UserLabelAndFirmwareNumberPayload UserLabelAndFirmwareNumberPayload { get; set; }

		/// <summary>
		/// Gets or sets the model name and date code.
		/// </summary>
		/// <remarks>Contains [0xE3] Model Name and [0xE4] Date Code entries.</remarks>
		public ModelNameAndDateCodePayload ModelNameAndDateCodePayload { get; set; }

		/// <summary>
		/// Gets or sets the capabilities payload.
		/// </summary>
		/// <remarks>Contains [0xF8] Capabilities entries.</remarks>
		public CapabilitiesPayload CapabilitiesPayload
		{
			get { return _capabilitiesPayload; }
			set
			{
				_capabilities = null;
				_capabilitiesPayload = value;
			}
		}

		/// <summary>
		/// This starts as an empty dictionary, but the setter accepts any value, including null.
		/// </summary>
		private Dictionary<int, int> _dimmingValue = new Dictionary<int, int>();
        /// <summary>
        /// Gets or sets the dimming value.
        /// Sample Values:
        ///          Dim to warm
        ///             0, Normalized value
        ///             1, Low end trim
        ///             2, High end trim
        ///             3, Normalized value to min
        ///             4, Normalized value to max
        ///          Dim to off
        ///             5, Normalized value
        ///             6, Low end trim
        ///             7, High end trim
        ///             8, Normalized value to min
        ///             9, Normalized value to max
        ///             10 - 15 reserver (0)
        /// </summary>
        public Dictionary<int, int> DimmingValue
		{
			get { return _dimmingValue; }
			set {_dimmingValue = value;}
		}

        /// <summary>
        /// Gets or sets the active settings payload.
        /// </summary>
        /// <remarks>Contains [0xEF] Settings entries.</remarks>
        public SettingsPayload ActiveSettingsPayload { get; set; }

		/// <summary>
		/// Gets or sets the default settings payload.
		/// </summary>
		/// <remarks>Contains [0xFD] Settings entries.</remarks>
		public SettingsPayload DefaultSettingsPayload
		{
			get { return _defaultSettingsPayload; }
			set
			{
				_capabilities = null;
				_defaultSettingsPayload = value;
			}
		}

		/// <summary>
		/// Gets or sets the master settings payload.
		/// </summary>
		/// <remarks>Contains [0xFC] Settings entries.</remarks>
		public SettingsPayload MasterSettingsPayload { get; set; }

		/// <summary>
		/// Gets or sets information about the graphic wallpod file.
		/// </summary>
		public GfxWallPodFile GfxWallPodFileInfo { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether this instance is online.
		/// </summary>
		public bool IsOnline { get; set; } = true;

		/// <summary>
		/// Gets or sets the global settings payloads.
		/// </summary>
		public List<WideBitmaskChannelPayload> GlobalSettings { get; set; } = new List<WideBitmaskChannelPayload>();

		/// <summary>
		/// Gets or sets the air local settings payloads, one per pole.
		/// </summary>
		public List<WideBitmaskChannelPayload> AirLocalSettings { get; set; } = new List<WideBitmaskChannelPayload>();

		/// <summary>
		/// Gets or sets the firmware version payload.
		/// </summary>
		public VersionValuePayload VersionValuePayload { get; set; }

		/// <summary>
		/// Gets or sets the manufacture block payload.
		/// </summary>
		public ManufacturingBlockPayload ManufactureBlockPayload { get; set; }

		/// <summary>
		/// Gets or sets the wallpod button modes.
		/// </summary>
		public List<int> WallPodButtonModes { get; set; } = new List<int>();

		/// <summary>
		/// Gets the user label of this instance from the user label payload.
		/// </summary>
		public string UserLabel
		{
			// This dereferences the payload, so reading it before
			// UserLabelAndFirmwareNumberPayload is set throws NullReferenceException. The same
			// applies to FirmwareNumber and to the gateway and bridge checks that use it.
			get { return UserLabelAndFirmwareNumberPayload.GetUserLabel(); }
		}

		/// <summary>
		/// Gets the model name of this instance from the model name payload.
		/// </summary>
		public string ModelName
		{
			get { return ModelNameAndDateCodePayload.GetModelName(); }
		}

		/// <summary>
		/// Gets the firmware number of this instance from the user label payload.
		/// </summary>
		public FirmwareProductNumber FirmwareNumber
		{
			get { return UserLabelAndFirmwareNumberPayload.GetFirmwareNumber(); }
		}

		/// <summary>
		/// Gets a value indicating whether this instance can read capabilities from the capabilities 
		/// payload and default settings payload.
		/// </summary>
		public bool CanReadCapabilities
		{
			// Capabilities are only readable once both payloads are present and the capabilities
			// payload holds entries; HasCapability reports false for every type until then.
			get { return CapabilitiesPayload != null && !CapabilitiesPayload.IsEmpty && DefaultSettingsPayload != null; }
		}

		/// <summary>
		/// Gets a value indicating whether this instance has sleep mode.
		/// </summary>
		public bool HasSleepMode
		{
			get { return HasCapability(CapabilityType.SleepMode); }
		}

		/// <summary>
		/// Gets a value indicating whether this instance is a gateway.
		/// </summary>
		public bool IsGateway
		{
			get
			{
				var firmwareNumber = FirmwareNumber;
				// An empty firmware number is never treated as a gateway, and Is is never called
				// on it.
				return !firmwareNumber.IsEmpty &&
				       (firmwareNumber.Is("194") ||
				        firmwareNumber.Is("370") ||
				        firmwareNumber.Is("235"));
			}
		}

		/// <summary>
		/// Gets a value indicating whether the zone device is a bridge
		/// </summary>
		public bool IsBridge
		{
			get
			{
				// The gateway-mode capability is checked before the firmware list, so a device
				// with that capability is a bridge whatever its firmware number.
				if (HasCapability(CapabilityType.GatewayMode))
					return true;

		        var firmwareNumber = FirmwareNumber;
				return !firmwareNumber.IsEmpty &&
				       (firmwareNumber.Is("190") ||
				        firmwareNumber.Is("202") ||
				        firmwareNumber.Is("381"));
			}
		}

		/// <summary>
		/// Gets a value indicating whether it's the stand alone version of the wallpod.
		/// </summary>
		public bool IsGateway2Screen
		{
			get { return HasCapability(CapabilityType.GraphicWallpodModeHost); }
		}

		/// <summary>
		/// Gets a value indicating whether this instance is a wallpod.
		/// </summary>
		public bool IsGraphicWallpod
		{
			get { return HasCapability(CapabilityType.GraphicWallpodModeReceiver); }
		}

		/// <summary>
		/// Gets a value indicating whether this instance supports the extended scenes count.
		/// </summary>
		public bool SupportsExtendedScenesCount
		{
			get
			{
				// This guard runs before Version is read, so an empty firmware number yields
				// false.
				if (FirmwareNumber.IsEmpty)
					return false;
				
				return IsGraphicWallpod && FirmwareNumber.Version > "Z-014";
			}
		}

		/// <summary>
		/// Gets the version of the scene file that the instance supports.
		/// </summary>
		public int SceneFileVersion
		{
			get
			{
				if (!IsGraphicWallpod)
					return 0;
				
				// The result is 0 for non-wallpods, 1 for wallpods without the extended scene
				// count, and 2 for wallpods with it.
				return SupportsExtendedScenesCount ? 2 : 1;
			}
		}

		/// <summary>
		/// Gets a value indicating whether this instance is a scene selector sdx.
		/// </summary>
		public bool IsSceneSelectorSdx
		{
			get { return HasCapability(CapabilityType.ScenestationSdx); }
		}

		/// <summary>
		/// Gets a value indicating whether this instance is a scene selector.
		/// </summary>
		public bool IsSceneSelector
		{
            get
            {
                // The order of these checks matters: graphic wallpods are never scene selectors,
                // and the SDX capability counts even when the device also reports bridge or
                // gateway mode.
                if (IsGraphicWallpod)
                    return false;

                if (IsSceneSelectorSdx)
                    return true;

                if (IsBridge || IsGateway)
                    return false;

                // This reads DefaultSettingsPayload directly and throws if it is null, unlike the
                // capability lookups, which just report false.
                return DefaultSettingsPayload.HasButtonActionValue ||
                       HasCapability(CapabilityType.ButtonCount);
            }
		}

		/// <summary>
		/// Gets a value indicating whether this instance reports a UTS API version, which selects
		/// the graphic wallpod file layout.
		/// </summary>
		public bool HasUtsApiVersion
		{
			get { return HasCapability(CapabilityType.UtsApiVersion); }
		}

		/// <summary>
		/// Gets a value indicating whether this instance can be curtsied (identified).
		/// </summary>
		public bool CanCurtsy
		{
			get { return HasCapability(CapabilityType.SupportsCurtsy); }
		}

		/// <summary>
		/// Gets a value indicating whether this instance is a dimming photocell.
		/// </summary>
		public bool IsDimmablePhotocell
		{
			get { return IsDimmable && HasPhotocell; }
		}

		/// <summary>
		/// Gets a value indicating whether this instance has photocell.
		/// </summary>
		public bool HasPhotocell
		{
			get { return HasCapability(CapabilityType.PhotoEyeModule); }
		}

		/// <summary>
		/// Gets a value indicating whether this instance has external output.
		/// </summary>
		public bool HasOutput
		{
			get { return HasCapability(CapabilityType.OutProductSwitchedRelay); }
		}

		/// <summary>
		/// Gets a value indicating whether this instance has occupancy sensor.
		/// </summary>
		public bool HasOccupancySensor
		{
			get { return HasCapability(CapabilityType.OccupancyEngine); }
		}

		/// <summary>
		/// Gets a value indicating whether this instance is a switch.
		/// </summary>
		/// <value><c>true</c> if this instance is switch; otherwise, <c>false</c>.</value>
		public bool IsSwitch
		{
			get { return HasCapability(CapabilityType.EnableFeedback); }
		}

		/// <summary>
		/// Gets a value indicating whether this instance is a nIO Bluetooth Trim.
		/// </summary>
		/// <value><c>true</c> if this instance is a nIO Bluetooth Trim; otherwise, <c>false</c>.</value>
		public bool IsNioBt
		{
			get { return DefaultSettingsPayload.SchemeMaskPair == 0x03801; }
		}

		/// <summary>
		/// Gets a value indicating whether this instance is a nIO ENO.
		/// </summary>
		/// <value><c>true</c> if this instance is a nIO ENO; otherwise, <c>false</c>.</value>
		public bool IsNioEno
		{
			// The model name is read only when the scheme/mask pair does not match. In that case a
			// missing model payload throws.
			get { return DefaultSettingsPayload.SchemeMaskPair == 0x03901 || ModelName.Contains("nIO-ENO"); }
		}

		/// <summary>
		/// Gets a value indicating whether this instance is dimmable.
		/// </summary>
		public bool IsDimmable
		{
			get { return HasCapability(CapabilityType.OutDimming); }
		}

		/// <summary>
		/// Gets the count of broadcasting or tracking poles, whichever is larger.
		/// </summary>
		public int PoleCount
		{
			// Example: 2 broadcasting poles and 4 tracking poles give a pole count of 4.
			get { return Math.Max(BroadcastingPoleCount, TrackingPoleCount); }
		}

		/// <summary>
		/// Gets the broadcasting pole count.
		/// </summary>
		/// <remarks>A value, greater than zero, indicates this is a broadcaster for sensor/
		/// switch/remote control events.</remarks>
		/// <value>The broadcasting pole count.</value>
		public int BroadcastingPoleCount
		{
			get
			{
                // Unlike HasCapability, this runs the inference again on every call instead of
                // using the cached list, and reports 0 when either payload is missing.
                if (CapabilitiesPayload == null || DefaultSettingsPayload == null)
                    return 0;

                var poleCount =
                    CapabilitiesPayload.GetOrInferValues(DefaultSettingsPayload)
                        .Find(v => v.Type == CapabilityType.BroadcastPollLimit);

                if (poleCount == null)
					return 0;

				// When the capability is absent, the result is 0, which also means this device is
				// not a broadcaster.
				return poleCount.GetValueInt32();
			}
		}

		/// <summary>
		/// Gets the tracking pole count.
		/// </summary>
		/// <remarks>A value, greater than zero, indicates this is a tracker for sensor/ switch
		/// events.</remarks>
		/// <value>The tracking pole count.</value>
		public int TrackingPoleCount
		{
			get
			{
                if (CapabilitiesPayload == null || DefaultSettingsPayload == null)
                    return 0;

                var poleCount =
                    CapabilitiesPayload.GetOrInferValues(DefaultSettingsPayload)
                        .Find(v => v.Type == CapabilityType.TrackerPollCount);

                if (poleCount == null)
					return 0;

				// When the capability is absent, the result is 0, which also means this device is
				// not a tracker.
				return poleCount.GetValueInt32();
			}
		}

		/// <summary>
		/// Gets the broadcasting pole types.
		/// </summary>
		/// <value>The broadcasting pole types.</value>
		public List<Dictionary<ControlSignalType, bool>> BroadcastingPoleTypes
		{
			get
			{
				// This returns null when the default settings are missing, but an empty list when
				// the pole count is 0.
				if (DefaultSettingsPayload == null)
				    return null;

				var ret = new List<Dictionary<ControlSignalType, bool>>();

				var poleCount = BroadcastingPoleCount;
				var ss = DefaultSettingsPayload.GetSupportedFields();

				// Poles are numbered from 1, and the list holds one entry per pole in order. A
				// count of 2 gives entries for poles 1 and 2 at indexes 0 and 1.
				for (var i = 1; i <= poleCount; ++i)
				{
					var hasSr = ss.Exists(s => s.Encoding == SettingEncoding.BroadcastPollStateRequestPerPole
                                               && s.PoleNumber == i);

					var hasSw = ss.Exists(s => s.Encoding == SettingEncoding.BroadcastPollSwitchConfigPerPole
                                               && s.PoleNumber == i);

					var hasSe = ss.Exists(s => s.Encoding == SettingEncoding.BroadcastPollSwitchEventConfigPerPole
                                               && s.PoleNumber == i);

					// Every entry always has all three signal types as keys, and the value says
					// whether the settings contain a field for that pole.
					var poleInfo = new Dictionary<ControlSignalType, bool>
					{
						{ControlSignalType.StateRequest, hasSr},
						{ControlSignalType.Switch, hasSw},
						{ControlSignalType.SwitchEvent, hasSe}
					};

					ret.Add(poleInfo);
				}

			 	return ret;
			}
		}

		/// <summary>
		/// Determines whether the device can perform an action based upon its capabilities.
		/// </summary>
		public bool IsSupported
		{
			get
			{
			    // IsNps80 is evaluated first and reads DefaultSettingsPayload directly, so this
			    // throws NullReferenceException when that payload is null, even though
			    // CanReadCapabilities checks for null.
			    return IsNps80 || (CanReadCapabilities &&
			                       !IsGateway &&
			                       !IsBridge &&
			                       !IsGateway2Screen &&
                                   !IsNioEno);
			}
		}

	    /// <summary>
	    /// Gets a value indicating whether it's a NPS80.
	    /// </summary>
	    public bool IsNps80
	    {
	        get { return DefaultSettingsPayload.SchemeMaskPair == 0x00408; }
        }


        /// <summary>
        /// Gets a value indicating whether it's a nIO-X.
        /// </summary>
        public bool IsNioX
	    {
            get { return DefaultSettingsPayload.SchemeMaskPair == 0x02703; }
	    }

	    /// <summary>
	    /// Gets a value indicating whether it's an nIO-1-S Bluetooth.
	    /// What differentiates this from an nIO-X is that no IR remote is
	    /// paired to the device hence no trackers. Also this device only has 1 button.
	    /// </summary>
	    public bool IsNio1S
	    {
	        get
	        {
	            return DefaultSettingsPayload.SchemeMaskPair == 0x02815 ||
		               DefaultSettingsPayload.SchemeMaskPair == 0x02814 ||
		               DefaultSettingsPayload.SchemeMaskPair == 0x02811;
	        }
	    }



        /// <summary>
        /// Determines whether this instance has the specified capability.
        /// </summary>
        /// <returns><c>true</c>, if capability was valued, <c>false</c> otherwise.</returns>
        /// <param name="capability">Capability.</param>
        public bool HasCapability(CapabilityType capability)
		{
			// The cache is filled lazily and cleared by the CapabilitiesPayload and
			// DefaultSettingsPayload setters, so assigning either payload forces a fresh
			// inference. Changing a payload object in place without reassigning it leaves the
			// cached list stale.
			if (_capabilities == null)
			{
				// This returns without caching, so a later call can still succeed once both
				// payloads have been assigned.
				if (!CanReadCapabilities)
					return false;

				_capabilities = CapabilitiesPayload.GetOrInferValues(DefaultSettingsPayload);
			}

			return _capabilities.Exists(v => v.Type == capability);
		}
	}
}
