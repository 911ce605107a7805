/*
 * Models decoded device status values and the packets they come from. StatusValue reads its value
 * as an int, unsigned, bool, float, time span or display string, with scaling and wording chosen
 * by status type and then by data type. LazyStatusValue decodes from packet bytes on each read,
 * SimpleStatusValue holds a fixed int, and FakeStatusValue carries text worked out in advance.
 * StatusValueCollection parses each packet in one of two ways: the legacy format, which is keyed
 * by its first two bytes, or the key-value format. It gives pole numbers to repeated identifiers,
 * leaves out hidden values, removes redundant values and merges paired values into one.
 * VirtualStatusValue wraps a parent value with its own type and number.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ZalviRen.nLight.SensorNet.Channels;
using Text = System.Text;
using System.Linq;

using System.Reflection;

using ZalviRen.Utils.Logging;
using ZalviRen.Utils;
using ZalviRen.Utils.Bits;
using ZalviRen.Utils.Collections;
using ZalviRen.Utils.DataAnnotations;

namespace ZalviRen.nLight.SensorNet.Status
{
    public abstract class StatusValue
    {
        protected StatusValue(StatusField field, int poleNumber)
        {
            Field = field;
            PoleNumber = poleNumber;
        }

        /// <summary>
        /// This overload looks up the field descriptor from the status type, and all other
        /// properties delegate to that descriptor.
        /// </summary>
        protected StatusValue(StatusType type, int poleNumber)
            : this(StatusHelper.GetField(type), poleNumber)
        {

        }

        public StatusField Field { get; set; }

        public StatusIdentifier Identifier { get { return Field.Identifier; } }

        public StatusType Type { get { return Field.Type; } }

        public StatusDataType DataType { get { return Field.DataType; } }

        public virtual string FieldName
        {
            get { return Field.Description; }
        }

        /// <summary>
        /// When this is null, ToString leaves out the pole number.
        /// </summary>
        public string Split
        {
            get { return StatusHelper.GetSplit(Field.Identifier); }
        }

        public int PoleNumber { get; protected set; }

        /// <summary>
        /// This is the collection the value belongs to. GetRelatedItem searches it, and Parse sets
        /// it on every value it creates.
        /// </summary>
        public StatusValueCollection Context { get; set; }

        public abstract byte[] GetValueBytes();

        public abstract int GetValueInt32();

        internal abstract uint GetValueUInt();

        public abstract float GetRational();

        public bool GetValueBool()
        {
            return GetValueUInt() != 0;
        }

        /// <summary>
        /// The scaling depends on the status type. FollowDimLevel divides the signed value, so a
        /// raw 755 gives 75.5. ActualVoltageOutput divides the unsigned value by 100, so a raw 1234
        /// gives 12.34. Types not listed return the unsigned value without scaling.
        /// </summary>
        public float GetValueFloat()
        {
            switch (Type)
            {
                case StatusType.FollowDimLevel:
                    return GetValueInt32() / 10f;
                case StatusType.TrueDimLevel:
                case StatusType.LedcodeOutputSetPointPercent:
                case StatusType.ActualVoltageOutputPcd:
                case StatusType.MeasuredLight:
                case StatusType.CompensatedOutputLevel:
                    return GetValueUInt() / 10f;
                case StatusType.LedcodeOutputPowerIndication:
                case StatusType.ActualVoltageOutput:
                    return GetValueUInt() / 100f;
                case StatusType.SensedPowerRational:
                    return GetRational();
            }
            return GetValueUInt();
        }

        public TimeSpan GetValueTimeSpan()
        {
            // The unsigned value is read as whole seconds, so 90 becomes 00:01:30.
            return new TimeSpan(0, 0, (int)GetValueUInt());
        }

        /// <summary>
        /// Formatting chosen by status type comes first. If a lookup type finds no description, it
        /// breaks out to the formatting chosen by data type. If that does not match either, the
        /// unsigned decimal value is returned.
        /// </summary>
        public virtual string GetValueString()
        {
            string description;

            switch (Type)
            {
                case StatusType.OccDaylightSensorOnlineState:
                    {
                        return GetValueBool() ? "Online" : "Offline";
                    }

                case StatusType.RelayState:
                    {
                        return GetValueBool() ? "Closed" : "Open";
                    }

                case StatusType.Pir:
                    {
                        return GetValueBool() ? "Motion Detected" : "No Activity";
                    }

                case StatusType.Microphone:
                    {
                        return GetValueBool() ? "Sound Detected" : "No Activity";
                    }

                case StatusType.MeasuredLight:
                    {
                        return string.Format("{0} fc", GetValueFloat());
                    }

                case StatusType.SceneState:
                    {
                        return ((SceneState)GetValueUInt()).ToString();
                    }

                case StatusType.CompensatedOutputLevel:
                    {
                        return string.Format("{0}%", GetValueFloat());
                    }

                case StatusType.FollowDimLevel:
                    {
                        return string.Format("{0}%", GetValueFloat());
                    }

                case StatusType.WifiRssi:
                    {
                        // The value holds a magnitude, and a minus sign is put in front of it, so
                        // 70 becomes "-70".
                        return string.Format("-{0}", GetValueUInt());
                    }

                case StatusType.Voltage:
                    {
                        return string.Format("{0} V", GetValueUInt());
                    }

                case StatusType.TrueDimLevel:
                    {
                        return string.Format("{0:N1}%", GetValueFloat());
                    }

                case StatusType.ActualVoltageOutput:
                    {
                        return string.Format("{0:N2} V", GetValueFloat());
                    }

                case StatusType.ActualVoltageOutputPcd:
                    {

                        double kVal = GetValueFloat();
 
                        // The second figure is the first figure multiplied by 2.308. For example,
                        // 4.0 shows as "4.0 V / 9.2 V".
                        return string.Format("{0:N1} V / {1:N1} V", kVal, kVal * 2.308);
                    }

                case StatusType.Temperature:
                    {
                        uint f = GetValueUInt();
                        // The stored value is in Fahrenheit. Celsius is worked out with integer
                        // arithmetic that truncates toward zero: 72 gives 200/9 = 22, and 20 gives
                        // -60/9 = -6.
                        int c = ((int)f - 32) * 5 / 9;

                        return string.Format("{0}°C / {1}°F", c, f);
                    }

                case StatusType.SensedPower:
                    {
                        return string.Format("{0} W", GetValueInt32());
                    }

                case StatusType.SensedPowerRational:
                    {
                        return string.Format("{0} W", GetValueFloat());
                    }

                case StatusType.DimmingInput:
                case StatusType.DimmingOutput:
                case StatusType.DualDimLevel:
                    {
                        return string.Format("{0}%", GetValueInt32());
                    }

                case StatusType.StateReason:
                    {
                        var val = GetValueUInt();
                        if (GetDescription(val, typeof(DeviceRelayStateReason), out description))
                        {
                            return description;
                        }
                        break;
                    }

                case StatusType.LedBlinks:
                    {
                        var val = GetValueUInt();
                        if (GetDescription(val, typeof(BridgePortBlinkCode), out description))
                        {
                            return description;
                        }
                        break;
                    }

                case StatusType.LedcodeActualLevel:
                case StatusType.LedcodeMinimumLevel:
                case StatusType.LedcodePowerOnLevel:
                case StatusType.LedcodeSetPoint:
                case StatusType.LedcodeSystemFailureLevel:
                    {
                        return string.Format("{0} / 254", GetValueUInt());
                    }
                case StatusType.LedcodeFoldbackScale:
                    {
                        // 0xFF reads as "No", and Hidden also hides a foldback value of 0xFF.
                        return GetValueUInt() == 0xFF ? "No" : "Yes";
                    }

                case StatusType.LedcodeFullLedCurrent:
                    {
                        return string.Format("{0} mA", GetValueUInt());
                    }

                case StatusType.LedcodeInternalTemperature:
                    {
                        uint c = GetValueUInt();
                        // The stored value is in Celsius, and the conversion uses unsigned integer
                        // arithmetic, so 25 gives 77.
                        uint f = c * 9 / 5 + 32;

                        return string.Format("{0}°C / {1}°F", c, f);
                    }

                case StatusType.LedcodeOutputPowerIndication:
                    {
                        return string.Format("{0} W", GetValueFloat());
                    }

                case StatusType.LedcodeOutputSetPointPercent:
                    {
                        return string.Format("{0} %", GetValueFloat());
                    }

                case StatusType.BLEPacketACK:
                    {
                        var val = GetValueUInt();
                        if (GetDescription(val, typeof(PacketReceived), out description))
                        {
                            return description;
                        }
                        break;
                    }

                case StatusType.DiscoveryState:
                {
                    var val = GetValueUInt();
                    if (GetDescription(val, typeof(DaliDeviceDiscoveryStatus), out description)) {
                        return description;
                    }
                    break;
                }
            }

            switch (DataType)
            {
                case StatusDataType.Bool:
                    {
                        return GetValueBool() ? "Yes" : "No";
                    }

                case StatusDataType.TimeSpan:
                    {
                        return GetValueTimeSpan().ToString();
                    }

                case StatusDataType.Channel:
                    {
                        return (GetValueUInt() + 1).ToString(); // 0-based to 1-based
                    }

                case StatusDataType.ChannelMask:
                    {
                        return GetValueInt32().ChannelsToString();
                    }

                case StatusDataType.Int:
                    {
                        return GetValueInt32().ToString();
                    }
            }

            return GetValueUInt().ToString();
        }

        /// <summary>
        /// Scans the public static fields of the given enum type for the first one whose value
        /// equals val. It returns true only when that field has a DisplayAttribute with a
        /// description that is not empty. A field that matches but has no attribute ends the search
        /// with false.
        /// </summary>
        static bool GetDescription(uint val, Type type, out string description)
        {
            description = null;

            foreach (var fi in type.GetRuntimeFields().Where(x => x.IsPublic && x.IsStatic))
            {
                var field = (int)fi.GetValue(null);
                if (field != val) { continue; }

                var attr = fi.GetCustomAttributes(typeof(DisplayAttribute), false).FirstOrDefault();
                if (attr == null) { break; }

                description = ((DisplayAttribute)attr).Description;
                break;
            }

            return !string.IsNullOrEmpty(description);
        }

        /// <summary>
        /// Parse and TryParseLegacy use this to skip values. The values skipped are an open or
        /// short error that reads false, a foldback scale of 0xFF and a dimming output of 0x7F.
        /// </summary>
        public bool Hidden
        {
            get
            {
                if (Type == StatusType.LedcodeOpenError || Type == StatusType.LedcodeShortError)
                {
                    if (!GetValueBool()) return true;
                }

                if (Type == StatusType.LedcodeFoldbackScale && GetValueUInt() == 0xFF)
                {
                    return true;
                }

                if (Type == StatusType.DimmingOutput && GetValueUInt() == 0x7F)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Produces text such as "Type, Split Pole: value", and the split part appears only when
        /// Split is not null.
        /// </summary>
        public override string ToString()
        {
            var sb = new Text.StringBuilder();
            sb.Append(Type);

            if (Split != null)
            {
                sb.AppendFormat(", {0} {1}", Split, PoleNumber);
            }

            sb.AppendFormat(": {0}", GetValueString());

            return sb.ToString();
        }

        /// <summary>
        /// The array is reversed in place, so callers pass a copy when the bytes are shared. After
        /// the reversal, bits 0–12 of the BitArray are the mantissa and bits 13–15 are the
        /// exponent. The result is 0.01 × 2^exponent × mantissa, so exponent 2 with mantissa 150
        /// gives 6.
        /// </summary>
        protected float RationalWattage(byte[] bytes)
        {
            Array.Reverse(bytes);

            var bits = new BitArray(bytes);
            var exponentBits = new BitArray(3, false);
            var mantissaBits = new BitArray(13, false);

            for (int i = 0; i < 3; i++)
            {
                exponentBits[i] = bits[i + 13];
            }

            for (int i = 0; i < 13; i++)
            {
                mantissaBits[i] = bits[i];
            }

            var exp = (float)Math.Pow(2, BitHelper.BitArrayToInt(exponentBits));
            var mantissa = (float)BitHelper.BitArrayToInt(mantissaBits);

            return (float)(0.01 * exp * mantissa);
        }

        /// <summary>
        /// Returns the first value in Context that has the given type and the same pole number. It
        /// returns null if Context is not set or nothing matches.
        /// </summary>
        public StatusValue GetRelatedItem(StatusType type)
        {
            if (Context != null)
            {
                foreach (var item in Context)
                {
                    if (item.Type == type && item.PoleNumber == PoleNumber)
                    {
                        return item;
                    }
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Holds a fixed int. GetValueUInt reinterprets its bits, so -1 reads as 4294967295.
    /// </summary>
    public class SimpleStatusValue : StatusValue
    {
        readonly int _value;

        public SimpleStatusValue(StatusType type, int poleNumber, int value)
            : base(type, poleNumber)
        {
            _value = value;
        }

        public override byte[] GetValueBytes()
        {
            return BitHelper.BigEndian.GetBytes(_value);
        }

        public override int GetValueInt32()
        {
            return _value;
        }

        internal override uint GetValueUInt()
        {
            return (uint)GetValueInt32();
        }

        public override float GetRational()
        {
            // Big-endian bytes, which RationalWattage then reverses, so the low 16 bits of _value
            // end up in the bits that are decoded.
            var varBytes = BitHelper.BigEndian.GetBytes(_value);

            return RationalWattage(varBytes);
        }
    }

    /// <summary>
    /// Keeps the packet's data bytes and decodes the field from them through the field descriptor
    /// on every read, so any change to those bytes shows up in later reads.
    /// </summary>
    public class LazyStatusValue : StatusValue
    {
        public LazyStatusValue(StatusField field, int poleNumber, byte[] bytes)
            : base(field, poleNumber)
        {
            Field = field;
            Bytes = bytes;
            PoleNumber = poleNumber;
        }

        byte[] Bytes { get; set; }

        //--//

        public override int GetValueInt32()
        {
            int val1;
            Field.TryReadFromBytes(Bytes, out val1);
            // Int fields are sign-extended from their bit length. For an 8-bit field a raw 200 is
            // at least 128, so it becomes 200 - 256 = -56.
            if (DataType == StatusDataType.Int && val1 >= 1 << (Field.BitLength - 1))
            {
                val1 -= 1 << Field.BitLength;
            }
            return val1;
        }

        internal override uint GetValueUInt()
        {
            uint val;
            Field.TryReadFromBytes(Bytes, out val);
            return val;
        }

        public override byte[] GetValueBytes()
        {
            byte[] val;
            Field.TryReadFromBytes(Bytes, out val);
            return val;
        }

        public override float GetRational()
        {
            // A copy is needed because RationalWattage reverses its argument. Every value Parse
            // builds from one key shares the same byte array, so reversing it directly would
            // corrupt the others.
            var bytes = Bytes.ToArray();
            return RationalWattage(bytes);
        }
    }

    /// <summary>
    /// Combine uses this to show a merged label and merged text while keeping the first item's
    /// type, pole and number.
    /// </summary>
    public class FakeStatusValue : SimpleStatusValue
    {
        public string Description;
        public string ValueString;

        public FakeStatusValue(StatusType type, int poleNumber, int value)
            : base(type, poleNumber, value)
        {

        }

        public override string FieldName
        {
            get { return Description; }
        }

        public override string GetValueString()
        {
            return ValueString;
        }
    }

    /// <summary>
    /// A list of status values that also records every packet given to Parse in RawBytes, which
    /// ToString uses to print the raw data.
    /// </summary>
    public class StatusValueCollection : List<StatusValue>
    {
        public StatusValueCollection()
        {
            RawBytes = new List<byte[]>();
        }


        public StatusValueCollection(byte[] statusBytes)
            : this()
        {
            Parse(statusBytes);
        }

        public StatusValueCollection(string statusHex)
            : this(BitHelper.HexToBytes(statusHex))
        {

        }

        public StatusValueCollection(List<StatusValue> list)
            : this()
        {
            foreach (var item in list)
            {
                Add(item);
            }
        }

        //--//

        List<byte[]> RawBytes { get; set; }

        public bool StatusPacketPending
        {
            get
            {
                // Uses the first value of either pending type, and reads false when neither type
                // is present.
                var sv = Find(s => s.Type == StatusType.StatusPacketPending || s.Type == StatusType.BridgeStatusPending);
                return sv != null && sv.GetValueBool();
            }
        }

        //--//

        public StatusValue this[StatusType sType, int poleNumber]
        {
            get
            {
                return Find(sv => sv.Type == sType && sv.PoleNumber == poleNumber);
            }

            // Replaces the first value with the same type and pole, or appends the new value if
            // there is none.
            set
            {
                var idx = FindIndex(sv => sv.Type == sType && sv.PoleNumber == poleNumber);
                if (idx >= 0)
                {
                    this[idx] = value;
                }
                else
                {
                    Add(value);
                }
            }
        }

        static readonly ILog Log = LogProvider.For<StatusValueCollection>();

        public void Parse(string statusHex, bool checkForDuplicates = false)
        {
            Parse(BitHelper.HexToBytes(statusHex), checkForDuplicates);
        }

        /// <summary>
        /// The raw bytes are recorded first, even for packets later dropped as duplicates. A legacy
        /// packet returns straight after parsing, so the duplicate check and the later clean-up
        /// steps apply only to key-value packets.
        /// </summary>
        public void Parse(byte[] statusBytes, bool checkForDuplicates = false)
        {
            RawBytes.Add(statusBytes);

            if (TryParseLegacy(statusBytes))
            {
                return;
            }

            if (checkForDuplicates)
            {
                if (IsDuplicate(statusBytes))
                {
                    Log.Info(string.Format("{0}: Duplicate status packet detected, dropped.", DateTime.Now));
                    return;
                }
            }

            Packets.KeyValueParser.Status.Parse(statusBytes, (key, dataBytes) =>
                {
                    var identifier = (StatusIdentifier)key;
                    var statusFields = StatusHelper.GetFields(identifier);

                    // Values with identifier 0 or System are removed before being added again, so
                    // a new report replaces them and does not pile up under higher pole numbers.
                    if (identifier == 0 || identifier == StatusIdentifier.System)
                    {
                        RemoveAll(s => s.Identifier == identifier);
                    }

                    // The pole number is one more than the highest pole already held for this
                    // identifier, with a minimum of 1. If poles 1 and 2 exist, the new values get
                    // pole 3, and every field of this key shares that pole.
                    var poleNumber = CollectionHelper.FoldLeft(1, this, (int i, StatusValue s) =>
                    {
                        return s.Identifier == identifier ? Math.Max(i, s.PoleNumber + 1) : i;
                    });

                    foreach (var field in statusFields)
                    {
                        if ((field.Flags & StatusFieldFlags.IsRelayStatus) > 0)
                        {
                            // The variable is not reset inside the loop, so fields that follow a
                            // relay-status field in the same key also get pole 2.
                            poleNumber = 2; // SW jumper inputs have odd index #s, so just set it to 2 to avoid conflicts.
                        }

                        var sv = new LazyStatusValue(field, poleNumber, dataBytes)
                        {
                            Context = this
                        };

                        if (sv.Hidden == false)
                        {
                            Add(sv);
                        }
                    }
                });


            // Suppress related redundant status reports
            var absentRelayIndices = CollectionHelper.ConvertAll(this, s => s.PoleNumber, s => s.Type == StatusType.RelayPresent && !s.GetValueBool());

            if (absentRelayIndices.Count > 0)
            {
                // RelayState entries are removed for every pole whose RelayPresent value reads
                // false.
                RemoveAll(s => s.Type == StatusType.RelayState && absentRelayIndices.Contains(s.PoleNumber));
            }

            // A Microphone value is removed when the MicPresent value at the same pole reads
            // false.
            RemoveAll(s => s.Type == StatusType.Microphone && !s.GetRelatedItem(StatusType.MicPresent).GetValueBool());

            // Combine driver version so they aren't separate values
            Combine("Driver version", "{0}.{1}", StatusType.LedcodeDriverVersionMajor, StatusType.LedcodeDriverVersionMinor);
            // The format places its second argument first, so the OEM ID appears before the
            // product ID.
            Combine("OEM / Product ID", "{1} / {0}", StatusType.LedcodeProductID, StatusType.LedcodeOemID);
        }

        /// <summary>
        /// The signature is the packet's keys, written as decimal text one after another, so keys 3
        /// and 12 give "312". A packet counts as a duplicate when its signature has been seen
        /// before in this collection, even if its data differs.
        /// </summary>
        private bool IsDuplicate(byte[] statusBytes)
        {
            var identifiers = new Text.StringBuilder();

            Packets.KeyValueParser.Status.Parse(statusBytes, (key, dataBytes) =>
            {
                identifiers.Append(key);
            });

            var map = identifiers.ToString();

            if (ParsedIdentifiers.Contains(map))
            {
                return true;
            }
            else
            {
                ParsedIdentifiers.Add(map);
                return false;
            }
        }
        /// <summary>
        /// This list lasts for the life of the collection, so duplicate detection covers every
        /// earlier Parse call that asked for it.
        /// </summary>
        List<string> ParsedIdentifiers = new List<string>();

        void Combine(string description, string formatString, params StatusType[] types)
        {
            var typesList = new List<StatusType>(types);

            // Each type matches its first value at any pole. The merge only happens when every
            // type is found. It then removes all values of those types at every pole and adds a
            // single FakeStatusValue.
            var items = typesList.Select(t => Find(s => s.Type == t)).ToList();

            if (items.All(s => s != null))
            {
                var sv1 = items.First();

                var val = new FakeStatusValue(sv1.Type, sv1.PoleNumber, sv1.GetValueInt32())
                {
                    Description = description,
                    ValueString = string.Format(formatString, items.Select(s => s.GetValueString()).ToArray())
                };

                RemoveAll(s => typesList.Contains(s.Type));

                Add(val);
            }
        }

        /// <summary>
        /// Returns false, adding nothing, when the packet is shorter than two bytes or when its
        /// first two bytes are not a supported format key. Otherwise every legacy field reads from
        /// the remaining bytes, uses its own Index as the pole number, and the method returns true.
        /// </summary>
        bool TryParseLegacy(byte[] statusBytes)
        {
            if (statusBytes.Length < 2)
            {
                return false;
            }

            var sfk = Settings.SettingHelper.GetSettingFormatKey(statusBytes[0], statusBytes[1]);

            if (!sfk.IsSupported)
            {
                return false;
            }

            var dataBytes = new byte[statusBytes.Length - 2];

            Array.ConstrainedCopy(statusBytes, 2, dataBytes, 0, dataBytes.Length);

            foreach (var field in sfk.LegacyStatusFields)
            {
                var sv = new LazyStatusValue(field, field.Index, dataBytes) { Context = this };

                if (field.Type == StatusType.Voltage && sfk.Scheme == 5)
                {
                    // Under scheme 5 the voltage is written back into the shared data bytes as
                    // hundredths rounded to a whole number, so a raw 11980 becomes 120. The lazy
                    // value and all later reads see the new number.
                    field.WriteToBytes((int)Math.Round(sv.GetValueUInt() / 100f), dataBytes);
                }

                if (sv.Hidden == false)
                {
                    Add(sv);
                }
            }

            return true;
        }

        #region Overrides of Object

        /// <summary>
        /// Prints one line per recorded packet. Legacy packets show as "type 0xKKKK; 0xDATA". Other
        /// packets show their first byte as a version, then each id with its data.
        /// </summary>
        public override string ToString()
        {
            var sb = new Text.StringBuilder();

            for (var i = 0; i < RawBytes.Count; i++)
            {
                var curBytes = RawBytes[i];
                if (i > 0) { sb.AppendLine(); }


                if (curBytes.Length >= 2 && SensorNet.Settings.SettingHelper.GetSettingFormatKey(curBytes[0], curBytes[1]).IsSupported)
                {
                    sb.AppendFormat("type 0x{0}; 0x{1}", BitHelper.BytesToHex(curBytes, 0, 2), BitHelper.BytesToHex(curBytes, 2, curBytes.Length - 2));
                }
                else if (curBytes.Length > 0)
                {
                    sb.AppendFormat("ver {0}; ", curBytes[0]);

                    var p = 1;
                    while (p < curBytes.Length)
                    {
                        if (p > 1) { sb.Append(", "); }

                        byte id = curBytes[p++];
                        sb.AppendFormat("[{0}]=0x", id);

                        var isKnown = StatusHelper.IsKnownIdentifier((StatusIdentifier)id);

                        var remaining = curBytes.Length - p;

                        // A known id takes its fixed data length, while an unknown id takes all
                        // the bytes that remain, which ends the walk.
                        int len = isKnown ? StatusHelper.GetDataLength((StatusIdentifier)id) : remaining;

                        // The hex output is cut short when fewer bytes remain than the length
                        // says, and then p moves past the end so the loop stops.
                        sb.Append(BitHelper.BytesToHex(curBytes, p, Math.Min(len, remaining)));

                        p += len;
                    }
                }
            }

            return sb.ToString();
        }

        #endregion
    }

    /// <summary>
    /// Pairs a parent status value with its own virtual type and number. Three virtual types have
    /// their own label and text, and any other type falls back to the parent.
    /// </summary>
    public class VirtualStatusValue
    {
        readonly int _value;

        public VirtualStatusValue(VirtualStatusType type, StatusValue parent, int value)
        {
            Type = type;
            Parent = parent;
            _value = value;
        }
        /// <summary>
        /// This copies the parent's current signed value when the object is built, so later changes
        /// to the parent do not affect it.
        /// </summary>
        public VirtualStatusValue(VirtualStatusType type, StatusValue parent) : this(type, parent, parent.GetValueInt32())
        {
        }


        public VirtualStatusType Type { get; set; }

        public StatusValue Parent { get; set; }

        public string Split { get { return Parent.Split; } }

        public int PoleNumber { get { return Parent.PoleNumber; } }

        public string FieldName
        {
            get
            {
                switch (Type)
                {
                    case VirtualStatusType.PhotocellInhibit: return "Photocell";
                    case VirtualStatusType.TransitionTime: return "Transition Time";
                    case VirtualStatusType.Occupancy: return "Occupied";
                    default: return Parent.FieldName;
                }
            }
        }

        //--//

        public int GetValueInt32()
        {
            return _value;
        }

        public bool GetValueBool()
        {
            return GetValueInt32() != 0;
        }

        public TimeSpan GetValueTimeSpan()
        {
            return new TimeSpan(0, 0, GetValueInt32());
        }

        public string GetValueString()
        {
            switch (Type)
            {
                // Any positive number of seconds reads as "Inhibiting".
                case VirtualStatusType.PhotocellInhibit: return GetValueTimeSpan() > TimeSpan.Zero ? "Inhibiting" : "Not Inhibiting";
                case VirtualStatusType.TransitionTime: return GetValueTimeSpan().ToString();
                case VirtualStatusType.Occupancy: return GetValueBool() ? "Yes" : "No";
                default: return Parent.GetValueString();
            }
        }
    }
}
