/*
 * Maps each supported device property to a definition that builds a read request, builds a write
 * request from an integer, and decodes the integer from a reply. Vendor definitions send their
 * vendor opcode followed by a one-byte command, with converter bytes reversed for writes. Light LC
 * Setup Server definitions use the property get, set and status payloads keyed by a mesh state. A
 * caller looks up ByProperty, sends GetPayload() or SetPayloadFromValue(value), then passes the
 * reply bytes to ValueFromResponse on the same definition. Each IConverter decides how the integer
 * and the bytes relate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalviRen.WRC.Core.Mesh;
using ZalviRen.WRC.Core.Models.Mesh;
using ZalviRen.WRC.Core.Payloads;
using ZalviRen.WRC.Core.Payloads.JalrotraLC;
using ZalviRen.WRC.Core.Payloads.JalrotraMicrophone;
using ZalviRen.WRC.Core.Payloads.JalrotraOccupancy;
using ZalviRen.WRC.Core.Payloads.LightLCSetupServer;
using ZalviRen.WRC.Core.Helpers.PropertyValueConverters;

namespace ZalviRen.WRC.Core.Settings
{
    public class DeviceSettingDefinition
    {
        /// <summary>
        /// Built once when the type is first used. Indexer assignment in the initializer means a
        /// repeated key would silently replace the earlier entry. A property with no entry throws
        /// KeyNotFoundException when read through the indexer.
        /// </summary>
        public static readonly Dictionary<DeviceProperty, SettingDefinition> ByProperty = new Dictionary
            <DeviceProperty, SettingDefinition>
        {
            //JalrotraLCState/JalrotraLCSetup settings
            [DeviceProperty.TurnOnLevel] =
                new VendorJalrotraLCSettingDefinition(VendorModelCommandEnums.JalrotraLC.OccupiedBrightLevelGet,
                    VendorModelCommandEnums.JalrotraLC.OccupiedBrightLevelSet,
                    VendorModelCommandEnums.JalrotraLC.OccupiedBrightLevelData,
                    PerceivedLightnessPercentageConverter.Instance),

            //LightControl setup server state values
            [DeviceProperty.DimToLevel] =
                new SigLightLCSetupServerPropertySettingDefinition(Core.Mesh.State.LightControlLightnessProlong,
                    PerceivedLightnessPercentageConverter.Instance),
            [DeviceProperty.OffLevel] =
                new SigLightLCSetupServerPropertySettingDefinition(Core.Mesh.State.LightControlLightnessStandby,
                    PerceivedLightnessPercentageConverter.Instance),
            //JalrotraLC
            [DeviceProperty.DigitalHighEndTrim] =
                new VendorJalrotraLCSettingDefinition(VendorModelCommandEnums.JalrotraLC.HighEndTrimGet,
                    VendorModelCommandEnums.JalrotraLC.HighEndTrimSet,
                    VendorModelCommandEnums.JalrotraLC.HighEndTrimData,
                    PerceivedLightnessPercentageConverter.Instance),
            [DeviceProperty.DigitalLowEndTrim] =
                new VendorJalrotraLCSettingDefinition(VendorModelCommandEnums.JalrotraLC.LowEndTrimGet,
                    VendorModelCommandEnums.JalrotraLC.LowEndTrimSet,
                    VendorModelCommandEnums.JalrotraLC.LowEndTrimData,
                    PerceivedLightnessPercentageConverter.Instance),

            //LightControl setup server state values
            [DeviceProperty.DimAfter] =
                new SigLightLCSetupServerPropertySettingDefinition(Core.Mesh.State.LightControlTimeRunOn,
                    TimeMillisecond24SecondConverter.Instance),
            [DeviceProperty.TurnOffAfter] =
                new SigLightLCSetupServerPropertySettingDefinition(Core.Mesh.State.LightControlTimeProlong,
                    TimeMillisecond24SecondConverter.Instance),

            //JalrotraLC occupancy and switch settings
            [DeviceProperty.OnBy] =
                new VendorJalrotraLCSettingDefinition(VendorModelCommandEnums.JalrotraLC.OccupancyTrackingModeGet,
                    VendorModelCommandEnums.JalrotraLC.OccupancyTrackingModeSet,
                    VendorModelCommandEnums.JalrotraLC.OccupancyTrackingModeData,
                    EnumConverter.Instance),
			[DeviceProperty.SwitchDimmingAdjustment] =
			    new VendorJalrotraLCSettingDefinition(VendorModelCommandEnums.JalrotraLC.ManualDimmingAdjustmentsGet,
				    VendorModelCommandEnums.JalrotraLC.ManualDimmingAdjustmentsSet,
				    VendorModelCommandEnums.JalrotraLC.ManualDimmingAdjustmentsData,
				    EnumConverter.Instance),

            [DeviceProperty.PIRSensitivity] =
                new VendorJalrotraOccupancySettingDefinition(VendorModelCommandEnums.JalrotraOccupancy.PIRSensitivityGet,
                    VendorModelCommandEnums.JalrotraOccupancy.PIRSensitivitySet,
                    VendorModelCommandEnums.JalrotraOccupancy.PIRSensitivityData,
                    EnumConverter.Instance),
            [DeviceProperty.MicrophonicsSensitivity] =
                new VendorJalrotraMicrophoneSettingDefinition(VendorModelCommandEnums.JalrotraMicrophone.MicrophoneSentivityGet,
                    VendorModelCommandEnums.JalrotraMicrophone.MicrophoneSentivitySet,
                    VendorModelCommandEnums.JalrotraMicrophone.MicrophoneSentivityData,
                    EnumConverter.Instance),
            [DeviceProperty.MicrophonicsTimeDelay] =
                new VendorJalrotraMicrophoneSettingDefinition(VendorModelCommandEnums.JalrotraMicrophone.MicrophoneTimeDelayGet,
                    VendorModelCommandEnums.JalrotraMicrophone.MicrophoneTimeDelaySet,
                    VendorModelCommandEnums.JalrotraMicrophone.MicrophoneTimeDelayData,
                    TimeMillisecond24SecondConverter.Instance),

            // JalrotraLC Photo settings
            [DeviceProperty.PhotocellSetpoint] =
                new VendorJalrotraLCSettingDefinition(VendorModelCommandEnums.JalrotraLC.DaylightHarvestingSetpointGet,
                    VendorModelCommandEnums.JalrotraLC.DaylightHarvestingSetpointSet,
                    VendorModelCommandEnums.JalrotraLC.DaylightHarvestingSetpointData,
                    IlluminanceFootCandleConverter.Instance),
            [DeviceProperty.PhotocellTrackingMode] =
                new VendorJalrotraLCSettingDefinition(VendorModelCommandEnums.JalrotraLC.DaylightHarvestingModeGet,
                    VendorModelCommandEnums.JalrotraLC.DaylightHarvestingModeSet,
                    VendorModelCommandEnums.JalrotraLC.DaylightHarvestingModeData,
                    EnumConverter.Instance),
        };

		#region Definitions

		/// <summary>
		/// Common contract: one request to read, one to write, and one decoder for the reply.
		/// ModelId names the model the messages target.
		/// </summary>
		public abstract class SettingDefinition
		{
			public ModelId ModelId { get; private set; }

			public SettingDefinition(ModelId modelId)
			{
				ModelId = modelId;
			}

			public abstract BaseSIGPayload GetPayload();

			/// <summary>
			/// Turns a setting value into a ready-to-send write request; how the integer becomes
			/// bytes is left to each definition's converter.
			/// </summary>
			public abstract BaseSIGPayload SetPayloadFromValue(int value);

			/// <summary>
			/// Receives the reply bytes and returns the setting value; what prefix the bytes may
			/// carry depends on the payload class each override parses with.
			/// </summary>
			public abstract int ValueFromResponse(byte[] data);
		}

		/// <summary>
		/// Adds the vendor opcode shared by every get and set message of one vendor model; the
		/// command byte that follows picks the setting.
		/// </summary>
		public abstract class VendorJalrotraSettingDefinition : SettingDefinition
		{
			public Opcode VendorOpcode { get; private set; }

			public VendorJalrotraSettingDefinition(ModelId modelId, Opcode vendorOpcode) : base(modelId)
			{ VendorOpcode = vendorOpcode; }
		}

		/// <summary>
		/// Reads through CommandGet and writes through CommandSet on the JalrotraLC vendor model,
		/// converting values with the given converter.
		/// </summary>
		private class VendorJalrotraLCSettingDefinition : VendorJalrotraSettingDefinition
		{
			public VendorModelCommandEnums.JalrotraLC CommandGet { get; private set; }
			public VendorModelCommandEnums.JalrotraLC CommandSet { get; private set; }
			public IConverter Converter { get; private set; }

			public VendorJalrotraLCSettingDefinition(VendorModelCommandEnums.JalrotraLC get,
				VendorModelCommandEnums.JalrotraLC set, VendorModelCommandEnums.JalrotraLC data, IConverter converter)
				: base(ModelId.JalrotraLC, Opcode.JalrotraLC)
			{
				CommandGet = get;
				CommandSet = set;
				Converter = converter;
			}

			/// <summary>
			/// The request is the vendor opcode followed by the single get command byte.
			/// </summary>
			public override BaseSIGPayload GetPayload()
			{
				return new BaseSIGPayload(VendorOpcode, new[] { (byte)CommandGet });
			}

			public override BaseSIGPayload SetPayloadFromValue(int value)
			{
				// Converter bytes are reversed before sending; for example, if ToData returns
				// [a,b], the message is opcode, set command byte, b, a.
				var data = Converter.ToData(value).Reverse().ToArray();
				return new BaseSIGPayload(VendorOpcode, new[] { (byte)CommandSet }, data);
			}

			public override int ValueFromResponse(byte[] data)
			{
				// Parsing of the reply is delegated to the JalrotraLC BasePayload, and only its
				// Data bytes reach the converter.
				var payload = new Payloads.JalrotraLC.BasePayload(data);
				return Converter.ToValue(payload.Data);
			}
		}

		/// <summary>
		/// Same request and reply pattern as the JalrotraLC definition, but aimed at the
		/// JalrotraOccupancy model and its command set.
		/// </summary>
		private class VendorJalrotraOccupancySettingDefinition : VendorJalrotraSettingDefinition
		{
			public VendorModelCommandEnums.JalrotraOccupancy CommandGet { get; private set; }
			public VendorModelCommandEnums.JalrotraOccupancy CommandSet { get; private set; }
			public VendorModelCommandEnums.JalrotraOccupancy CommandData { get; private set; }
			public IConverter Converter { get; private set; }

			public VendorJalrotraOccupancySettingDefinition(VendorModelCommandEnums.JalrotraOccupancy get,
				VendorModelCommandEnums.JalrotraOccupancy set, VendorModelCommandEnums.JalrotraOccupancy data,
				IConverter converter)
				: base(ModelId.JalrotraOccupancy, Opcode.JalrotraOccupancy)
			{
				CommandGet = get;
				CommandSet = set;
				CommandData = data;
				Converter = converter;
			}

			public override BaseSIGPayload GetPayload()
			{
				return new BaseSIGPayload(VendorOpcode, new[] { (byte)CommandGet });
			}

			public override BaseSIGPayload SetPayloadFromValue(int value)
			{
				// Reversed the same way as the JalrotraLC set request.
				var data = Converter.ToData(value).Reverse().ToArray();
				return new BaseSIGPayload(VendorOpcode, new[] { (byte)CommandSet }, data);
			}

			public override int ValueFromResponse(byte[] data)
			{
				var payload = new Payloads.JalrotraOccupancy.BasePayload(data);
				return Converter.ToValue(payload.Data);
			}
		}

		/// <summary>
		/// Same request and reply pattern again, for the JalrotraMicrophone model and its commands.
		/// </summary>
		private class VendorJalrotraMicrophoneSettingDefinition : VendorJalrotraSettingDefinition
		{
			public VendorModelCommandEnums.JalrotraMicrophone CommandGet { get; private set; }
			public VendorModelCommandEnums.JalrotraMicrophone CommandSet { get; private set; }
			public VendorModelCommandEnums.JalrotraMicrophone CommandData { get; private set; }
			public IConverter Converter { get; private set; }

			public VendorJalrotraMicrophoneSettingDefinition(VendorModelCommandEnums.JalrotraMicrophone get,
				VendorModelCommandEnums.JalrotraMicrophone set, VendorModelCommandEnums.JalrotraMicrophone data,
				IConverter converter)
				: base(ModelId.JalrotraMicrophone, Opcode.JalrotraMicrophone)
			{
				CommandGet = get;
				CommandSet = set;
				CommandData = data;
				Converter = converter;
			}

			public override BaseSIGPayload GetPayload()
			{
				return new BaseSIGPayload(VendorOpcode, new[] { (byte)CommandGet });
			}

			public override BaseSIGPayload SetPayloadFromValue(int value)
			{
				// Reversed the same way as the other vendor set requests.
				var data = Converter.ToData(value).Reverse().ToArray();
				return new BaseSIGPayload(VendorOpcode, new[] { (byte)CommandSet }, data);
			}

			public override int ValueFromResponse(byte[] data)
			{
				var payload = new Payloads.JalrotraMicrophone.BasePayload(data);
				return Converter.ToValue(payload.Data);
			}
		}

		/// <summary>
		/// Reads and writes one Light LC Setup Server property identified by State, using the
		/// standard property payloads instead of vendor commands.
		/// </summary>
		public class SigLightLCSetupServerPropertySettingDefinition : SettingDefinition
		{
			public State State { get; private set; }

			public IConverter Converter { get; private set; }

			public SigLightLCSetupServerPropertySettingDefinition(State state, IConverter converter)
					: base(ModelId.LightLCSetupServer)
			{
				State = state;
				Converter = converter;
			}

			public override BaseSIGPayload GetPayload()
			{
				// The request carries only the state identifier.
				return new PropertyGetPayload(State);
			}

			public override BaseSIGPayload SetPayloadFromValue(int value)
			{
				// Not reversed here because PropertySetPayload reverses the value itself when it
				// stores it.
				var data = Converter.ToData(value);
				// Always uses the acknowledged set opcode.
				return new PropertySetPayload(State, data, true);
			}

			public override int ValueFromResponse(byte[] data)
			{
				// Expects the data after the opcode, since the constructor adds the opcode itself.
				// Fewer than three bytes throws ArgumentOutOfRangeException. ValueBytes undoes the
				// stored reversal before conversion.
				var payload = new PropertyStatusPayload(data);
				return Converter.ToValue(payload.ValueBytes);
			}
		}

		#endregion
    }
}
