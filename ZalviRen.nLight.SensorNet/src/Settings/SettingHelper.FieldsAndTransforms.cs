using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ZalviRen.Utils;
using ZalviRen.Utils.Bits;
using ZalviRen.Utils.Collections;
using ZalviRen.nLight.SensorNet.Channels;

namespace ZalviRen.nLight.SensorNet.Settings
{
	/// <summary>
	/// A helper class for working with settings.
	/// </summary>
	public static partial class SettingHelper
	{
		#region Initialization

		// 2. Format Keys
		private static SettingFormatKey MakeSettingFormatKey(Int32 type, Int32 settingsVersion, Int32 standardPayloadLen, Int32 masterPayloadLen,
			params String[] symbols)
		{
			return MakeSettingFormatKey(type, settingsVersion, standardPayloadLen, masterPayloadLen, null, symbols);
		}

		private static SettingFormatKey MakeSettingFormatKey(Int32 type, Int32 settingsVersion, Int32 standardPayloadLen, Int32 masterPayloadLen,
			DefaultDictionary<String, Int32> defines, params String[] symbols)
		{
			return new SettingFormatKey(type, settingsVersion, standardPayloadLen, masterPayloadLen, defines, symbols);
		}

		/// <summary>
		/// Gets the setting format key.
		/// </summary>
		/// <param name="scheme">The scheme.</param>
		/// <param name="mask">The mask.</param>
		public static SettingFormatKey GetSettingFormatKey(Int32 scheme, Int32 mask)
		{
			// The key packs the scheme into the bits above the low 8 and ORs in the mask. For
			// example, scheme 3 with mask 5 gives 0x0305 (773). A mask wider than 8 bits would
			// overlap the scheme bits.
			return GetSettingFormatKey((scheme << 8) | mask);
		}

		/// <summary>
		/// Gets the setting format key.
		/// </summary>
		/// <param name="key">The key.</param>
		public static SettingFormatKey GetSettingFormatKey(Int32 key)
		{
			// An unknown key is not an error. The caller gets a new key with settings version 1,
			// payload lengths 2 and 2, and no symbols. That key is never added to
			// SettingFormatKeys, so IsSupportedKey stays false for it.
			if (SettingFormatKeys.Contains(key) == false)
			{
				// This is an unsupported format
				return new SettingFormatKey(key, 1, 2, 2, new String[0]); 
			}
			return SettingFormatKeys[key];
		}

		/// <summary>
		/// Determines whether the settings is supported.
		/// </summary>
		/// <param name="scheme">The scheme.</param>
		/// <param name="mask">The mask.</param>
		public static Boolean IsSupportedKey(Int32 scheme, Int32 mask)
		{
			// This must combine scheme and mask exactly as GetSettingFormatKey(Int32, Int32) does,
			// or the two methods will disagree about the same pair.
			var key = (scheme << 8) | mask;
			return SettingFormatKeys.Contains(key);
		}

		/// <summary>
		/// Returns a copy of the list of supported format keys.
		/// </summary>
		/// <returns></returns>
		public static List<SettingFormatKey> GetAllSettingFormatKeys()
		{
			// The returned list is a new list, so changing it does not change SettingFormatKeys.
			return new List<SettingFormatKey>(SettingFormatKeys);
		}


		// 3. Fields
		private static KeyedCollection<SettingEncoding, SettingField> GetGlobalFields()
		{
			var fields = new KeyedCollection<SettingEncoding, SettingField>(p => p.Encoding);

			fields.Add(new SettingField(SettingEncoding.GlobalOutputFeedback, SettingType.GlobalOutputFeedback,
				SettingDataType.OptionSet, "Global Output Feedback", SettingFieldFlags.GlobalSetting | SettingFieldFlags.GlobalCategory));
			fields.Add(new SettingField(SettingEncoding.GlobalSwitchTracking, SettingType.GlobalSwitchTracking,
				SettingDataType.OptionSet, "Global Switch Tracking", SettingFieldFlags.GlobalSetting));
			fields.Add(new SettingField(SettingEncoding.GlobalPhotocellTracking, SettingType.GlobalPhotocellTracking,
				SettingDataType.OptionSet, "Global Photocell Tracking", SettingFieldFlags.GlobalSetting));
			fields.Add(new SettingField(SettingEncoding.GlobalOccupancyTracking, SettingType.GlobalOccupancyTracking,
				SettingDataType.OptionSet, "Global Occupancy Tracking", SettingFieldFlags.GlobalSetting));
			fields.Add(new SettingField(SettingEncoding.GlobalSwitchBroadcasting, SettingType.GlobalSwitchBroadcasting,
				SettingDataType.OptionSet, "Global Switch Broadcasting", SettingFieldFlags.GlobalSetting));
			fields.Add(new SettingField(SettingEncoding.GlobalPhotocellBroadcasting, SettingType.GlobalPhotocellBroadcasting,
				SettingDataType.OptionSet, "Global Photocell Broadcasting", SettingFieldFlags.GlobalSetting));
			fields.Add(new SettingField(SettingEncoding.GlobalOccupancyBroadcasting, SettingType.GlobalOccupancyBroadcasting,
				SettingDataType.OptionSet, "Global Occupancy Broadcasting", SettingFieldFlags.GlobalSetting));
			fields.Add(new SettingField(SettingEncoding.GlobalOccupancyBroadcastChannel, SettingType.GlobalOccupancyBroadcastChannel,
				SettingDataType.OptionSet, "Occupancy Broadcast Channel", SettingFieldFlags.GlobalSetting));
			fields.Add(new SettingField(SettingEncoding.GlobalPhotocellBroadcastChannel, SettingType.GlobalPhotocellBroadcastChannel,
				SettingDataType.OptionSet, "Photocell Broadcast Channel", SettingFieldFlags.GlobalSetting));
			fields.Add(new SettingField(SettingEncoding.GlobalSwitchBroadcastChannel, SettingType.GlobalSwitchBroadcastChannel,
				SettingDataType.OptionSet, "Switch Broadcast Channel", SettingFieldFlags.GlobalSetting));
			fields.Add(new SettingField(SettingEncoding.GlobalTrackingChannels, SettingType.GlobalTrackingChannels,
				SettingDataType.BitMask, "Global Tracking Channels", SettingFieldFlags.GlobalSetting));

			return fields;
		}

		private static KeyedCollection<SettingEncoding, SettingBinding> GetGlobalBindings()
		{
			var bindings = new KeyedCollection<SettingEncoding, SettingBinding>(p => p.Encoding);

			// Binding Bit 1
			bindings.Add(new SettingBinding(SettingEncoding.GlobalOutputFeedback, 1, 1, 1));
			bindings.Add(new SettingBinding(SettingEncoding.GlobalSwitchTracking, 1, 2, 1));
			bindings.Add(new SettingBinding(SettingEncoding.GlobalPhotocellTracking, 1, 3, 1));
			bindings.Add(new SettingBinding(SettingEncoding.GlobalOccupancyTracking, 1, 4, 1));
			bindings.Add(new SettingBinding(SettingEncoding.GlobalSwitchBroadcasting, 1, 5, 1));
			bindings.Add(new SettingBinding(SettingEncoding.GlobalPhotocellBroadcasting, 1, 6, 1));
			bindings.Add(new SettingBinding(SettingEncoding.GlobalOccupancyBroadcasting, 1, 7, 1));
			// Binding Bit 2
			bindings.Add(new SettingBinding(SettingEncoding.GlobalOccupancyBroadcastChannel, 2, 0, 8));
			// Binding Bit 3
			bindings.Add(new SettingBinding(SettingEncoding.GlobalPhotocellBroadcastChannel, 3, 0, 8));
			// Binding Bit 4
			bindings.Add(new SettingBinding(SettingEncoding.GlobalSwitchBroadcastChannel, 4, 0, 8));
			// Binding Bit 5
			bindings.Add(new SettingBinding(SettingEncoding.GlobalTrackingChannels, 5, 0, 128));

			return bindings;
		}

		private static KeyedCollection<SettingEncoding, VirtualSettingField> GetVirtualFields()
		{
			var virtualFields = new KeyedCollection<SettingEncoding, VirtualSettingField>(p => p.Encoding);

			virtualFields.Add(new SetPointOriginalSettingField());
			virtualFields.Add(new SetPointExtendedSettingField());
			virtualFields.Add(new ButtonActionWithDisableSettingField());
			virtualFields.Add(new ButtonActionWithBroadcastAnalogInputSettingField());
			virtualFields.Add(new SwitchContactTypeSettingField());

			return virtualFields;
		}

		/// <summary>
		/// Gets all fields that are not read/write commands.
		/// </summary>
		public static List<SettingField> GetNonCmdFields()
		{
			return GetAllFields().Where(s => s.IsCommand == false).ToList();
		}

		/// <summary>
		/// Gets all fields, including virtual fields.
		/// </summary>
		public static List<SettingField> GetAllFields()
		{
			var ret = new List<SettingField>();
			// Fields are listed in this order: standard, then global, then virtual. GetFields and
			// GetNonCmdFields return them in the same order.
			ret.AddRange((IEnumerable<SettingField>)StandardFields);
			ret.AddRange((IEnumerable<SettingField>)GlobalFields);
			foreach (var virtualField in VirtualFields)
			{
				ret.Add(virtualField);
			}
			return ret;
		}

		/// <summary>
		/// Gets the field.
		/// </summary>
		/// <param name="encoding">The encoding.</param>
		public static SettingField GetField(SettingEncoding encoding)
		{
			// Encodings are split into ranges: 2000 and above are virtual fields, 1000 to 1999 are
			// global fields, and anything below is a standard field. A new SettingEncoding must be
			// numbered into the right range, or this lookup will search the wrong collection.
			if ((Int32)encoding >= 1000)
			{
				if ((Int32)encoding >= 2000)
				{
					return VirtualFields[encoding];
				}
				return GlobalFields[encoding];
			}
			return StandardFields[encoding];
		}

		/// <summary>
		/// Gets the fields with the specified type.
		/// </summary>
		/// <param name="type">The type.</param>
		public static IEnumerable<SettingField> GetFields(SettingType type)
		{
			foreach (var s in GetAllFields())
			{
				if (s.Type == type)
				{
					yield return s;
				}
			}
		}

		/// <summary>
		/// Gets the global setting binding for the specified type.
		/// </summary>
		/// <param name="encoding">The encoding.</param>
		public static SettingBinding GetGlobalBinding(SettingEncoding encoding)
		{
			return GlobalBindings.Find(b => b.Encoding == encoding);
		}

		/// <summary>
		/// Gets the global setting binding for the specified type.
		/// </summary>
		/// <param name="type">The type.</param>
		public static SettingBinding GetGlobalBinding(SettingType type)
		{
			return GlobalBindings.Find(b => b.Type == type);
		}

		/// <summary>
		/// Gets the name of the field.
		/// </summary>
		/// <param name="type">The type.</param>
		public static String GetFieldName(SettingType type)
		{
			// If no standard, global or virtual field has this type, the chained lookup ends at
			// null and reading FieldName throws.
			return (StandardFields.Find(s => s.Type == type)
				?? GlobalFields.Find(s => s.Type == type)
				?? (SettingField)VirtualFields.Find(s => s.Type == type)).FieldName;
		}

		public static String GetDescription(SettingType type)
		{
			// A setting type without an entry in Descriptions throws NotSupportedException instead
			// of returning an empty description.
			if (Descriptions.ContainsKey(type) == false)
				throw new NotSupportedException(String.Format("{0} has no setting description", type.ToString()));

			return Descriptions[type];
		}

		/// <summary>
		/// Formats a value as defined by a format string
		/// </summary>
		/// <param name="value"></param>
		/// <param name="FormatString"></param>
		/// <returns></returns>
		public static String FormatValue(Int32 value, String FormatString)
		{
			// The format string holds placeholders such as "{{value/10,round=1}}". With value 123,
			// this gives 123 / 10 = 12.3, rounded to 1 decimal, producing "12.3". The first group
			// is greedy, so it takes everything up to the last '*' or '/'.
			var formulaRegex = new Regex(@"(.*)(\/|\*)(.*)");
			var formulaMatcher = new Regex(@"{{([^}}]*)}}");

			return formulaMatcher.Replace(FormatString, (match) =>
			{
				if (match.Groups.Count != 2)
				{
					return match.Value;
				}

				// The text before the first comma is the formula. Every later comma-separated
				// token is a key=value option.
				var args = match.Groups[1].Value.Split(',');
				var command = args[0];

				var kwargs = new Dictionary<String, String>();
				for (var i = 1; i < args.Length; i++)
				{
					var kwargTokens = args[i].Split('=');

					// An option token without exactly one '=' is ignored. Repeating the same
					// option name throws, because Dictionary.Add rejects duplicate keys.
					if (kwargTokens.Length == 2)
					{
						kwargs.Add(kwargTokens[0], kwargTokens[1]);
					}
				}

				// Parse command
				var evalMatch = formulaRegex.Match(command);
				// A formula with no '*' or '/' prints the raw value unchanged. For example,
				// "{{value}}" becomes "123".
				if (evalMatch.Success == false || evalMatch.Groups.Count != 4)
				{
					return value.ToString();
				}

				// Parse eval
				var num1 = evalMatch.Groups[1].Value == "value" ? value : Double.Parse(evalMatch.Groups[1].Value);
				var num2 = evalMatch.Groups[3].Value == "value" ? value : Double.Parse(evalMatch.Groups[3].Value);

				Double result;
				switch (evalMatch.Groups[2].Value)
				{
					case "*":
						result = num1 * num2;
						break;
					case "/":
						// Dividing by a literal 0 does not throw on doubles. It yields infinity or
						// NaN, which is then printed.
						result = num1 / num2;
						break;
					default:
						result = value;
						break;
				}

				// Handle kwargs
				if (kwargs.ContainsKey("round"))
				{
					// The "round" option must be an integer from 0 to 15, or Math.Round throws.
					result = Math.Round(result, Int32.Parse(kwargs["round"]));
				}

				return result.ToString();
			});
		}

		// Transforms
		/// <summary>
		/// Gets a list of all known settings parse transforms.
		/// </summary>
		public static List<SettingTransformWithInverse> GetParseTransforms()
		{
			var transforms = new List<SettingTransformWithInverse>();

			// Combination transforms
			transforms.AddRange(SetPointCombinationTransform.Instances);
			transforms.Add(new NioInputSwitchBroadcastingCombinationTransform());

			// Split transforms
			transforms.Add(new NioInputSplitTransform());

			// Keyswitch detection transforms
			transforms.Add(new NioInputKeyswitchTransform());

			// Unsupported Substitution Transforms
			transforms.Add(new ButtonEnabledSwitchBroadcastingRewriteTransform());

			return transforms;
		}

		/// <summary>
		/// Gets a list of all known settings encode transforms.
		/// </summary>
		public static List<SettingTransformWithInverse> GetEncodeTransforms()
		{
			var transforms = new List<SettingTransformWithInverse>();

			// Every parse transform is also an encode transform. The upgrade transforms are
			// appended after them.
			transforms.AddRange(ParsingTransforms);

			// Upgrade Transforms
			transforms.AddRange(OccupiedBrightLevelOriginalNioLedRewriteTransform.Instances);
			transforms.AddRange(OccupiedBrightLevelNioLedGranularUpgradeTransform.Instances);

			transforms.AddRange(TrimLowVoltagePcdRewriteTransform.Instances);

			transforms.Add(new SetPointUpgradeTransform());

			transforms.Add(new GfxScreenOrderSettingUpgradeTransform());

			transforms.Add(new LampTypeSplitTransform());

			return transforms;
		}

		/// <summary>
		/// Gets a list of all known multi-out settings transforms.
		/// </summary>
		public static List<SettingTransformWithInverse> GetMultiOutputTransforms()
		{
			// Multi-output transforms are the parse transforms that produce more than one
			// destination encoding.
			return GetParseTransforms().FindAll(t => t.DstEncodings.Length > 1);
		}

		/// <summary>
		/// Transforms a list of setting values into field values for a particular pole.
		/// </summary>
		/// <param name="inputValues">The list of setting values.</param>
		/// <param name="targetFields">The target fields, including pole assignment.</param>
		/// <returns>A list of setting values, only containing those values whose encodings match the destination fields.</returns>
		public static List<SettingValue> TransformValues(IEnumerable<SettingValue> inputValues, List<SettingFieldWithPole> targetFields)
		{
			var outputValues = new List<SettingValue>();
			// Values are grouped by pole number and each group is transformed separately, so a
			// transform never combines values from different poles.
			foreach (var kvPole in CollectionHelper.Aggregate(inputValues, (SettingValue v) => v.PoleNumber))
			{
				var fields = TransformValuesForSinglePole(kvPole.Value, targetFields);
				outputValues.AddRange(fields);
			}
			return outputValues;
		}

		/// <summary>
		/// This runs a breadth-first search. Each round applies every transform whose source
		/// encodings overlap the values derived in the previous round. It stops when a round
		/// derives nothing new.
		/// </summary>
		private static IEnumerable<SettingValue> TransformValuesForSinglePole(List<SettingValue> inputValues, List<SettingFieldWithPole> targetFields)
		{
			// The first set is the original input. The second set is the first frontier: inputs
			// that do not already match a target field.
			var sets = new List<List<SettingValue>>
			{
				inputValues,
				new List<SettingValue>()
			};

			var allValues = new List<SettingValue>(inputValues);
			var outputValues = new List<SettingValue>();

			foreach (var input in inputValues)
			{
				// Inputs that already match a target field are kept as they are and take priority
				// over any transformed value for the same field.
				if (targetFields.Exists(f => f == input.FieldWithPole))
				{
					outputValues.Add(input);
				}
				else
				{
					sets[1].Add(input);
				}
			}

			// Each transform is used in both directions, so a value can be converted to an older
			// format as well as a newer one.
			var transforms = CollectionHelper.Flatten(EncodingTransforms, t => new SettingTransform[] { t.Transform, t.TransformInverse });

			// The loop is guaranteed to end. A derived value is added only if its field and pole
			// are not already in allValues, so the set of known values only grows and eventually
			// stops growing.
			while (sets[sets.Count - 1].Count > 0)
			{
				var encodings = CollectionHelper.ToHashSet(sets[sets.Count - 1], (SettingValue s) => s.Encoding);
				var set = new List<SettingValue>();
				sets.Add(set);
				foreach (var transform in transforms)
				{
					if (encodings.Overlaps(transform.SrcEncodings))
					{
						// Transforms run over all values known so far, not just the frontier, so
						// they can combine an original input with a value derived in an earlier
						// round.
						foreach (var output in transform.Run(allValues, null))
						{
							if (targetFields.Exists(f => f == output.FieldWithPole))
							{
								// For a target field, the first output produced wins. Later
								// outputs for that same field are dropped, so the order of
								// EncodingTransforms affects the result.
								if (outputValues.Exists(v => v.FieldWithPole == output.FieldWithPole) == false)
								{
									outputValues.Add(output);
									allValues.Add(output);
								}
							}
							else
							{
								// Non-target outputs become the next frontier only if they are
								// new. This check is what prevents a transform and its inverse
								// from cycling forever.
								if (allValues.Exists(v => v.FieldWithPole == output.FieldWithPole) == false)
								{
									set.Add(output);
									allValues.Add(output);
								}
							}
						}
					}
				}
			}

			return outputValues;
		}

		/// <summary>
		/// Applies all applicable settings transforms to a SettingsPayload to change its setting format. Note that this method NEVER changes the master subfield format.
		/// </summary>
		/// <param name="standardPayloadBytesToTransform">The standard payload bytes to transform.</param>
		/// <param name="referenceStandardPayloadBytes">The reference standard payload bytes.</param>
		/// <param name="masterPayloadBytesToTransform">The master payload bytes to transform.</param>
		/// <param name="referenceMasterPayloadBytes">The reference master settings payload bytes.</param>
		/// <param name="useReferenceValuesAsBaseline">If <c>true</c> then any missing newly supported settings values will be filled in by those from the reference payload.</param>
		/// <param name="newStandardPayloadBytes">The resulting new standard payload's byte array.</param>
		/// <param name="newMasterPayloadBytes">The resulting new master payload's byte array.</param>
		/// <returns><c>true</c> on a successful transform (a transform may or may not actually be necessary), <c>false</c> otherwise such as when the new SettingsFormatKey isn't supported for the specified Namespace.</returns>
		public static Boolean TransformStandardAndMasterPayloads(Byte[] standardPayloadBytesToTransform,
			Byte[] referenceStandardPayloadBytes, Byte[] masterPayloadBytesToTransform, Byte[] referenceMasterPayloadBytes,
			Boolean useReferenceValuesAsBaseline, out Byte[] newStandardPayloadBytes, out Byte[] newMasterPayloadBytes)
		{
			var standardPayloadToTransform = new Packets.Settings.SettingsPayload(Packets.DataFieldNamespace.StandardSettings, standardPayloadBytesToTransform);
			var masterPayloadToTransform = new Packets.Settings.SettingsPayload(Packets.DataFieldNamespace.MasterSettings, masterPayloadBytesToTransform);
			var referenceStandardPayload = new Packets.Settings.SettingsPayload(Packets.DataFieldNamespace.StandardSettings, referenceStandardPayloadBytes);
			var referenceMasterPayload = new Packets.Settings.SettingsPayload(Packets.DataFieldNamespace.MasterSettings, referenceMasterPayloadBytes);

			Packets.Settings.SettingsPayload newStandardPayload;
			Packets.Settings.SettingsPayload newMasterPayload;

			var transformed = TransformStandardAndMasterPayloads(standardPayloadToTransform, referenceStandardPayload, masterPayloadToTransform,
				referenceMasterPayload, useReferenceValuesAsBaseline, out newStandardPayload, out newMasterPayload);

			newStandardPayloadBytes = newStandardPayload.GetBytes(0, -1);
			newMasterPayloadBytes = newMasterPayload.GetBytes(0, -1);

			return transformed;
		}

		/// <summary>
		/// Applies all applicable settings transforms to a SettingsPayload to change its setting format. Note that this method NEVER changes the master subfield format.
		/// </summary>
		/// <param name="standardPayloadToTransform">The standard payload to transform.</param>
		/// <param name="referenceStandardPayload">The reference standard payload.</param>
		/// <param name="masterPayloadToTransform">The master payload to transform.</param>
		/// <param name="referenceMasterPayload">The reference master payload.</param>
		/// <param name="useReferenceValuesAsBaseline">If <c>true</c> then any missing newly supported settings values will be filled in by those from the reference payload.</param>
		/// <param name="newStandardPayload">The resulting new standard payload.</param>
		/// <param name="newMasterPayload">The resulting new master payload.</param>
		/// <returns><c>true</c> on a successful transform (a transform may or may not actually be necessary), <c>false</c> otherwise such as when the new SettingsFormatKey isn't supported for the specified Namespace.</returns>
		public static Boolean TransformStandardAndMasterPayloads(Packets.Settings.SettingsPayload standardPayloadToTransform,
			Packets.Settings.SettingsPayload referenceStandardPayload, Packets.Settings.SettingsPayload masterPayloadToTransform,
			Packets.Settings.SettingsPayload referenceMasterPayload, Boolean useReferenceValuesAsBaseline,
			out Packets.Settings.SettingsPayload newStandardPayload, out Packets.Settings.SettingsPayload newMasterPayload)
		{
			// Standard and master values are merged into one list so that transforms can draw
			// inputs from both. Each output payload then keeps only the fields its own reference
			// payload supports.
			var valuesToTransform = standardPayloadToTransform.GetValues();
			valuesToTransform.AddRange(masterPayloadToTransform.GetValues());

			// Both conversions always run, because each result is stored before they are combined.
			// The method returns true if either conversion succeeded.
			var stdResult = TransformPayloadValues(valuesToTransform, referenceStandardPayload, useReferenceValuesAsBaseline,
				out newStandardPayload);
			var mstResult = TransformPayloadValues(valuesToTransform, referenceMasterPayload, useReferenceValuesAsBaseline,
				out newMasterPayload);
			return stdResult || mstResult;
		}

		/// <summary>
		/// Applies all applicable settings transforms to change the setting format of the settings payload bytes *in* this namespace. Note that this method NEVER changes the master subfield format.
		/// </summary>
		/// <param name="payloadBytesToTransform">The payload bytes to transform.</param>
		/// <param name="referencePayloadBytes">The reference payload bytes.</param>
		/// <param name="useReferenceValuesAsBaseline">If <c>true</c> then any missing newly supported settings values will be filled in by those from the reference payload.</param>
		/// <param name="newPayloadBytes">The resulting new payload's byte array.</param>
		/// <returns><c>true</c> on a successful transform (a transform may or may not actually be necessary), <c>false</c> otherwise such as when the new SettingsFormatKey isn't supported for the specified Namespace.</returns>
		public static Boolean TransformStandardPayloadBytes(Byte[] payloadBytesToTransform, Byte[] referencePayloadBytes,
			Boolean useReferenceValuesAsBaseline, out Byte[] newPayloadBytes)
		{
			if (payloadBytesToTransform == null) throw new ArgumentNullException("payloadBytesToTransform");
			if (referencePayloadBytes == null) throw new ArgumentNullException("referencePayloadBytes");

			// If the method returns false, the output is the unchanged input array.
			newPayloadBytes = payloadBytesToTransform;

			Packets.Settings.SettingsPayload newPayload;
			if (TransformStandardPayload(new Packets.Settings.SettingsPayload(Packets.DataFieldNamespace.StandardSettings, payloadBytesToTransform),
				referencePayloadBytes, useReferenceValuesAsBaseline, out newPayload) == false) return false;

			newPayloadBytes = newPayload.GetBytes(0, -1);
			return true;
		}

		/// <summary>
		/// Applies all applicable settings transforms to the standard payload (*.Standard subfield) to change its setting format. Note that this method NEVER changes the master subfield format.
		/// </summary>
		/// <param name="payloadToTransform">The payload to transform.</param>
		/// <param name="referencePayloadBytes">The reference payload bytes.</param>
		/// <param name="useReferenceValuesAsBaseline">If <c>true</c> then any missing newly supported settings values will be filled in by those from the reference payload.</param>
		/// <param name="newPayload">The resulting new payload.</param>
		/// <returns><c>true</c> on a successful transform (a transform may or may not actually be necessary), <c>false</c> otherwise such as when the new SettingsFormatKey isn't supported for the specified Namespace.</returns>
		public static Boolean TransformStandardPayload(Packets.Settings.SettingsPayload payloadToTransform, Byte[] referencePayloadBytes,
			Boolean useReferenceValuesAsBaseline, out Packets.Settings.SettingsPayload newPayload)
		{
			if (payloadToTransform == null) throw new ArgumentNullException("payloadToTransform");
			if (referencePayloadBytes == null) throw new ArgumentNullException("referencePayloadBytes");

			// If the method returns false, the output is the unchanged input payload.
			newPayload = payloadToTransform;

			// Check whether we even need to do this
			var referencePayload = new Packets.Settings.SettingsPayload(payloadToTransform.Namespace, referencePayloadBytes);
			// When the formats already match, this returns false and no transform is done. For
			// this method, false means "no new payload was produced", which is not necessarily an
			// error.
			if (payloadToTransform.SettingFormatKey == referencePayload.SettingFormatKey) return false;

			return TransformPayloadValues(payloadToTransform.GetValues(), referencePayload, useReferenceValuesAsBaseline, out newPayload);
		}

		/// <summary>
		/// Applies all applicable settings transforms to converg this list of setting values to the specified reference setting format. Note that this method NEVER changes the master subfield format.
		/// </summary>
		/// <param name="valuesToTransform">The values to transform.</param>
		/// <param name="referencePayload">The reference payload.</param>
		/// <param name="useReferenceValuesAsBaseline">If <c>true</c> then any missing newly supported settings values will be filled in by those from the reference payload.</param>
		/// <param name="newPayload">The resulting new payload.</param>
		/// <returns><c>true</c> on a successful transform (a transform may or may not actually be necessary), <c>false</c> otherwise such as when the new SettingsFormatKey isn't supported for the specified Namespace.</returns>
		public static Boolean TransformPayloadValues(ICollection<SettingValue> valuesToTransform,
			Packets.Settings.SettingsPayload referencePayload, Boolean useReferenceValuesAsBaseline,
			out Packets.Settings.SettingsPayload newPayload)
		{
			if (valuesToTransform == null) throw new ArgumentNullException("valuesToTransform");
			if (referencePayload == null) throw new ArgumentNullException("referencePayload");

			var @namespace = referencePayload.Namespace;
			var referenceFormat = referencePayload.SettingFormatKey;

			// If the reference format is unsupported, the result is an empty payload in that
			// format, and the method returns false.
			if (referenceFormat.IsSupported == false)
			{
				newPayload = Packets.Settings.SettingsPayload.FromValues(@namespace, referenceFormat, new SettingValue[0]);

				return false;
			}

			var combinedSettings = new List<SettingValue>();
			var referenceSupportedFields = referencePayload.GetSupportedFields();
			// Only values for fields supported by the reference format survive the transform.
			// Anything else is dropped.
			combinedSettings.AddRange(TransformValues(valuesToTransform, referenceSupportedFields));

			if (useReferenceValuesAsBaseline)
			{
				// Beyond simply replacing what we've parsed, we'd like to include any supported setting that's missing from our transform into the new subfield too, using the substituted values from those in the reference.
				combinedSettings.AddRange(referencePayload.GetValues());

				// Remove duplicates so that if both lists contain PoleAOutputFeedback then we only end up with one instance of it
				var comparer = new KeyBasedEqualityComparer<SettingValue, SettingFieldWithPole>(v => v.FieldWithPole);
				CollectionHelper.RemoveDuplicates<SettingValue>(combinedSettings, comparer);
			}

			newPayload = Packets.Settings.SettingsPayload.FromValues(@namespace, referenceFormat, combinedSettings);
			return true;
		}

		/// <summary>
		/// Gets the SettingType associated with an global tracking flag for the given signal (e.g., GlobalPhotocellTracking, GlobalSwitchTracking).
		/// </summary>
		/// <param name="signal">The type of sensor signal</param>
		public static SettingType GetGlobalTrackingFlagSettingType(ControlSignalType signal)
		{
			switch (signal)
			{
				case ControlSignalType.Photocell: return SettingType.GlobalPhotocellTracking;
				case ControlSignalType.Switch: return SettingType.GlobalSwitchTracking;
				case ControlSignalType.Occupancy: return SettingType.GlobalOccupancyTracking;
			}
			// A signal without a tracking setting returns (SettingType)0 instead of throwing.
			// Callers must check for that value.
			return (SettingType)0;
		}

		/// <summary>
		/// Gets the SettingType associated with an global broadcast flag for the given signal (e.g., GlobalPhotocellBroadcasting, GlobalSwitchBroadcasting).
		/// </summary>
		/// <param name="signal">The type of sensor signal</param>
		public static SettingType GetGlobalBroadcastFlagSettingType(ControlSignalType signal)
		{
			switch (signal)
			{
				case ControlSignalType.Photocell: return SettingType.GlobalPhotocellBroadcasting;
				case ControlSignalType.Switch: return SettingType.GlobalSwitchBroadcasting;
				case ControlSignalType.Occupancy: return SettingType.GlobalOccupancyBroadcasting;
			}
			// A signal without a broadcast setting returns (SettingType)0 instead of throwing.
			return (SettingType)0;
		}

		/// <summary>
		/// Gets the SettingType associated with an global broadcast channel for the given signal (e.g., GlobalPhotocellBroadcastChannel, GlobalSwitchBroadcastChannel).
		/// </summary>
		/// <param name="signal">The type of sensor signal</param>
		public static SettingType GetGlobalBroadcastChannelSettingType(ControlSignalType signal)
		{
			switch (signal)
			{
				case ControlSignalType.Photocell: return SettingType.GlobalPhotocellBroadcastChannel;
				case ControlSignalType.Switch: return SettingType.GlobalSwitchBroadcastChannel;
				case ControlSignalType.Occupancy: return SettingType.GlobalOccupancyBroadcastChannel;
			}
			// A signal without a broadcast channel setting returns (SettingType)0 instead of
			// throwing.
			return (SettingType)0;
		}

		/// <summary>
		/// Given a global setting, return the corresponding flag value
		/// </summary>
		/// <param name="type">A global setting type</param>
		/// <returns>The corresponding GlobalPoleFlags value</returns>
		public static GlobalPoleFlags GetGlobalPoleFlag(SettingType type)
		{
			switch (type)
			{
				case SettingType.GlobalOccupancyBroadcasting:
				// A broadcast channel needs the same pole capability as the matching broadcasting
				// flag, so both settings map to the same GlobalPoleFlags value.
				case SettingType.GlobalOccupancyBroadcastChannel:
					return GlobalPoleFlags.CanBroadcastOccupancy;

				case SettingType.GlobalPhotocellBroadcasting:
				case SettingType.GlobalPhotocellBroadcastChannel:
					return GlobalPoleFlags.CanBroadcastPhotocell;

				case SettingType.GlobalSwitchBroadcasting:
				case SettingType.GlobalSwitchBroadcastChannel:
					return GlobalPoleFlags.CanBroadcastSwitch;

				case SettingType.GlobalOutputFeedback:
				case SettingType.GlobalSwitchTracking:
				case SettingType.GlobalPhotocellTracking:
				case SettingType.GlobalOccupancyTracking:
				// Output feedback and the tracking channel mask fall under the tracking
				// capability, together with the individual tracking flags.
				case SettingType.GlobalTrackingChannels:
					return GlobalPoleFlags.CanTrack;

				// Any non-global setting returns GlobalPoleFlags.None.
				default:
					return GlobalPoleFlags.None;
			}
		}

		#endregion

		/// <summary>
		/// Consumes two hex strings, each representing some settings payload, and produces text descriptions
		/// of the differences between the the the two sets.
		/// </summary>
		/// <param name="namespace">The namespace.</param>
		/// <param name="payloadHex1">The payload hex1.</param>
		/// <param name="payloadHex2">The payload hex2.</param>
		public static List<SettingValuePairing> DiffSettingsPayloads(Packets.DataFieldNamespace @namespace, String payloadHex1, String payloadHex2) 
		{
			// Both hex strings are converted to bytes first, and the comparison is then done by
			// the byte-array overload.
			var payload1 = BitHelper.HexToBytes(payloadHex1);
			var payload2 = BitHelper.HexToBytes(payloadHex2);

			return DiffSettingsPayloads(@namespace, payload1, payload2);
		}
	}
}
