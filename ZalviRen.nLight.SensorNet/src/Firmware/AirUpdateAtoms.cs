/*
 * Decodes the typed fields of an over-the-air update status record, where each field is an atom
 * identified by an AirUpdateStatusKey. The base class uses reflection over its own assembly's
 * exported types to find the subclass whose static Key property matches a key. For FailureReason
 * with the failed flag set, the subclass's static FullFailure property chooses between the two
 * types that share that key. A parser calls GetValueSkipLength to learn how many value bytes
 * follow a key, then calls Make to wrap those bytes in the matching subclass. Each subclass reads
 * its fields at fixed offsets from its segment, with multi-byte values in big-endian order. The
 * segment refers to the caller's array, so atoms read that buffer directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Packets.Metadata;
using ZalviRen.Utils.Bits;

namespace ZalviRen.nLight.SensorNet.Firmware
{

    public abstract class AirUpdateStatusAtom
    {

        /// <summary>
        /// Filled lazily on the first access through Subclasses and then reused for every key
        /// lookup.
        /// </summary>
        static List<Type> subclasses;
        /// <summary>
        /// Subclass getters read from value.Array at value.Offset plus a fixed position, so offsets
        /// are relative to the segment start.
        /// </summary>
        protected ArraySegment<byte> value;

        private static List<Type> RetrieveAllSubclasses()
        {
            // Only public types in this assembly are found, and IsSubclassOf also matches indirect
            // subclasses. Each match must declare a public static Key property, or the lookups
            // that read Key fail on it.
            return
                typeof(AirUpdateStatusAtom).GetTypeInfo().Assembly.ExportedTypes.Where(
                    t => t.GetTypeInfo().IsSubclassOf(typeof(AirUpdateStatusAtom))).ToList();
        }

        private static List<Type> Subclasses { get { return subclasses ?? (subclasses = RetrieveAllSubclasses()); } }


        /// <summary>
        /// Gives an atom with no data, which the static Length properties use to read ValueLength
        /// without a real payload.
        /// </summary>
        public AirUpdateStatusAtom()
        {
            this.value = new ArraySegment<byte>(new byte[] {});
        }

        /// <summary>
        /// Chains to the empty constructor and then replaces its placeholder segment with the given
        /// one.
        /// </summary>
        public AirUpdateStatusAtom(ArraySegment<byte> v) : this()
        {
            this.value = v;
        }

        /// <summary>
        /// Tests the length of the whole underlying array, not the segment's Count. A zero-count
        /// segment over a non-empty array therefore reports false.
        /// </summary>
        public bool IsEmpty
        {
            get { return value.Array.Length == 0; }
        }

        /// <summary>
        /// Resolves a key to a subclass type by reading each candidate's static properties through
        /// reflection, with GetValue(null) because the properties are static.
        /// </summary>
        private static Type MatchKeyToSubclass(AirUpdateStatusKey key, bool failed)
        {
            // The failure-reason key is shared by two subclasses, so when the update failed the
            // FullFailure flag is used as well to pick the full-failure type.
            if (key == AirUpdateStatusKey.FailureReason && failed)
                return Subclasses.Find(t => (AirUpdateStatusKey)t.GetRuntimeProperty("Key").GetValue(null) == key && (bool)t.GetRuntimeProperty("FullFailure").GetValue(null));

            // Uses the first exported subclass whose Key matches. The order comes from
            // ExportedTypes.
            var subclass = Subclasses.Find(t => (AirUpdateStatusKey)t.GetRuntimeProperty("Key").GetValue(null) == key);

            // No subclass declares this key, so its value length is unknown and parsing cannot
            // continue past it.
            if (subclass == null)
                throw new IndexOutOfRangeException(string.Format("Could not match key to a given skip length of key {0}", (byte)key));

            return subclass;
        }

        /// <summary>
        /// Returns how many value bytes follow a key in the status stream, so a parser can step to
        /// the next key.
        /// </summary>
        public static int GetValueSkipLength(AirUpdateStatusKey key, bool failed)
        {
            // Answers directly for a failed FailureReason with the full-failure length of 1,
            // without the reflective search.
            if (key == AirUpdateStatusKey.FailureReason && failed)
                return AirUpdateStatusFullFailureReason.Length;

            // Reads the matched subclass's static Length. For example, UpdatingDeviceCount
            // resolves to AirUpdateStatusDeviceCount, whose Length is 2.
            var lengthValue = MatchKeyToSubclass(key, failed).GetRuntimeProperty("Length").GetValue(null);

            if (lengthValue == null)
                throw new MissingMemberException(string.Format("Unable to retrieve Length of item defined by key {0}",(byte)key));

            return (int)lengthValue;
        }

        /// <summary>
        /// Wraps a value segment in the atom type chosen by the same key and failed-flag rules as
        /// GetValueSkipLength.
        /// </summary>
        public static AirUpdateStatusAtom Make(AirUpdateStatusKey key, ArraySegment<byte> value, bool failed)
        {
            var whichSubclass = MatchKeyToSubclass(key, failed);

            // GetRuntimeMethod finds only a public method with exactly one ArraySegment<byte>
            // parameter, so every subclass keeps that static Make signature.
            var maker = whichSubclass.GetRuntimeMethod("Make", new Type[] { typeof(ArraySegment<byte>) });

            return (AirUpdateStatusAtom)maker.Invoke(null, new object[] { value });
        }

        /// <summary>
        /// Number of value bytes this atom occupies after its key. The static Length properties and
        /// the skip lengths come from this value.
        /// </summary>
        public abstract int ValueLength { get; }
    }

    /// <summary>
    /// A 4-byte atom holding two big-endian ushorts: the current packet number, then the maximum
    /// packet count.
    /// </summary>
    public class AirUpdateStatusPacketCount : AirUpdateStatusAtom
    {
        public AirUpdateStatusPacketCount()
        {
        }

        public AirUpdateStatusPacketCount(ArraySegment<byte> v) : base(v)
        {
        }

        public static AirUpdateStatusKey Key { get { return AirUpdateStatusKey.PacketCount; } }

        [CLSCompliant(false)]
        public ushort CurrentPacketNumber
        {
            // For example, value bytes 00 05 01 00 give a CurrentPacketNumber of 5 and a
            // MaxPacketCount of 256.
            get { return BitHelper.BigEndian.ToUInt16(value.Array, value.Offset); }
        }

        [CLSCompliant(false)]
        public ushort MaxPacketCount
        {
            get { return BitHelper.BigEndian.ToUInt16(value.Array, value.Offset + 2); }
        }

        public override int ValueLength
        {
            get { return 4; }
        }

        public static int Length
        {
            // Builds a throwaway empty instance only to read its constant ValueLength, which the
            // base class reaches by reflection.
            get { return new AirUpdateStatusPacketCount().ValueLength; }
        }

        public static AirUpdateStatusPacketCount Make(ArraySegment<byte> value)
        {
            return new AirUpdateStatusPacketCount(value);
        }
    }

    /// <summary>
    /// A 1-byte atom whose single byte is cast to AirUpdateEnums.
    /// </summary>
    public class AirUpdateCurrentStatus : AirUpdateStatusAtom
    {
        public AirUpdateCurrentStatus()
        {
        }

        public AirUpdateCurrentStatus(ArraySegment<byte> v) : base(v)
        {
        }

        public static AirUpdateStatusKey Key { get { return AirUpdateStatusKey.UpdateStatus; } }

        public AirUpdateEnums Status
        {
            // The cast does not check the byte, so values with no AirUpdateEnums member pass
            // through unchanged.
            get { return (AirUpdateEnums) value.Array[value.Offset]; }
        }

        public override int ValueLength
        {
            get { return 1; }
        }

        public static int Length
        {
            get { return new AirUpdateCurrentStatus().ValueLength; }
        }

        public static AirUpdateCurrentStatus Make(ArraySegment<byte> value)
        {
            return new AirUpdateCurrentStatus(value);
        }
    }

    /// <summary>
    /// An 18-byte atom. Byte 1 is the firmware type and bytes 10 to 17 are the version; bytes 0 and
    /// 2 to 9 are not read here.
    /// </summary>
    public class AirUpdateInProgress : AirUpdateStatusAtom
    {
        public AirUpdateInProgress()
        {
        }

        public AirUpdateInProgress(ArraySegment<byte> v) : base(v)
        {
        }

        public static AirUpdateStatusKey Key { get { return AirUpdateStatusKey.FirmwareTypeInProgress; } }

        public AirFirmwareType Type
        {
            get { return (AirFirmwareType)value.Array[value.Offset + 1]; }
        }

        public string Model
        {
            // Returns a constant and does not read the value bytes.
            get { return "rES7"; }
        }

        public VersionValuePayload Version
        {
            // The bytes from offset 10 up to ValueLength of 18, kept within the value.
            get { return new VersionValuePayload(new ArraySegment<byte>(value.Array, value.Offset + 10, ValueLength - 10)); }
        }

        public override int ValueLength
        {
            get { return 18; }
        }

        public static int Length
        {
            get { return new AirUpdateInProgress().ValueLength; }
        }

        public static AirUpdateInProgress Make(ArraySegment<byte> value)
        {
            return new AirUpdateInProgress(value);
        }
    }

    /// <summary>
    /// A 4-byte atom holding one big-endian uint. For example, 00 00 10 00 gives 4096.
    /// </summary>
    public class AirUpdateStatusBytesTransferred : AirUpdateStatusAtom
    {
        public AirUpdateStatusBytesTransferred()
        {
        }

        public AirUpdateStatusBytesTransferred(ArraySegment<byte> v) : base(v)
        {
        }

        public static AirUpdateStatusKey Key { get { return AirUpdateStatusKey.BytesTransferred; } }

        [CLSCompliant(false)]
        public uint BytesTransferred
        {
            get { return BitHelper.BigEndian.ToUInt32(value.Array, value.Offset); }
        }

        public override int ValueLength
        {
            get { return 4; }
        }

        public static int Length
        {
            get { return new AirUpdateStatusBytesTransferred().ValueLength; }
        }

        public static AirUpdateStatusBytesTransferred Make(ArraySegment<byte> value)
        {
            return new AirUpdateStatusBytesTransferred(value);
        }
    }

    /// <summary>
    /// A 2-byte big-endian device count. Through ICount it is exposed as an int, which holds any
    /// ushort without overflow.
    /// </summary>
    public class AirUpdateStatusDeviceCount : AirUpdateStatusAtom, ICount
    {
        public AirUpdateStatusDeviceCount()
        {
        }

        public AirUpdateStatusDeviceCount(ArraySegment<byte> v) : base(v)
        {
        }

        public static AirUpdateStatusKey Key { get { return AirUpdateStatusKey.UpdatingDeviceCount; } }

        [CLSCompliant(false)]
        public ushort DeviceCount
        {
            get { return BitHelper.BigEndian.ToUInt16(value.Array, value.Offset); }
        }

        public override int ValueLength
        {
            get { return 2; }
        }

        public int Count
        {
            get { return (int) DeviceCount; }
        }

        public static int Length
        {
            get { return new AirUpdateStatusDeviceCount().ValueLength; }
        }

        public static AirUpdateStatusDeviceCount Make(ArraySegment<byte> value)
        {
            return new AirUpdateStatusDeviceCount(value);
        }
    }

    /// <summary>
    /// A 2-byte big-endian count of successful updates, also exposed through ICount.
    /// </summary>
    public class AirUpdateStatusSuccessCount : AirUpdateStatusAtom, ICount
    {
        public AirUpdateStatusSuccessCount()
        {
        }

        public AirUpdateStatusSuccessCount(ArraySegment<byte> v) : base(v)
        {
        }

        public static AirUpdateStatusKey Key { get { return AirUpdateStatusKey.SuccessfulUpdateCount; } }

        [CLSCompliant(false)]
        public ushort SuccessCount
        {
            get { return BitHelper.BigEndian.ToUInt16(value.Array, value.Offset); }
        }

        public override int ValueLength
        {
            get { return 2; }
        }

        public int Count
        {
            get { return (int) SuccessCount; }
        }

        public static int Length
        {
            get { return new AirUpdateStatusSuccessCount().ValueLength; }
        }

        public static AirUpdateStatusSuccessCount Make(ArraySegment<byte> value)
        {
            return new AirUpdateStatusSuccessCount(value);
        }
    }

    /// <summary>
    /// A 2-byte big-endian count of failed updates, also exposed through ICount.
    /// </summary>
    public class AirUpdateStatusFailureCount : AirUpdateStatusAtom, ICount
    {
        public AirUpdateStatusFailureCount()
        {
        }

        public AirUpdateStatusFailureCount(ArraySegment<byte> v) : base(v)
        {
        }

        public static AirUpdateStatusKey Key { get { return AirUpdateStatusKey.FailedUpdateCount; } }

        [CLSCompliant(false)]
        public ushort FailureCount
        {
            get { return BitHelper.BigEndian.ToUInt16(value.Array, value.Offset); }
        }

        public override int ValueLength
        {
            get { return 2; }
        }

        public int Count
        {
            get { return (int) FailureCount; }
        }

        public static int Length
        {
            get { return new AirUpdateStatusFailureCount().ValueLength; }
        }

        public static AirUpdateStatusFailureCount Make(ArraySegment<byte> value)
        {
            return new AirUpdateStatusFailureCount(value);
        }
    }

    /// <summary>
    /// The 5-byte form of the failure-reason atom: a 4-byte device id followed by one reason byte
    /// at offset 4.
    /// </summary>
    public class AirUpdateStatusFailureReason : AirUpdateStatusAtom
    {
        public AirUpdateStatusFailureReason()
        {
        }

        public AirUpdateStatusFailureReason(ArraySegment<byte> v) : base(v)
        {
        }

        public static AirUpdateStatusKey Key { get { return AirUpdateStatusKey.FailureReason; } }

        public DeviceId DeviceId
        {
            get
            {
                var id = new byte[4];
                // Copies the id bytes into a new array, so the DeviceId does not share the packet
                // buffer. ConstrainedCopy throws if fewer than 4 bytes remain after the offset.
                Array.ConstrainedCopy(value.Array, value.Offset, id, 0, 4);
                return new DeviceId(id);
            }
        }

        public AirStartUpdateFailureReason FailureReason
        {
            get { return (AirStartUpdateFailureReason) value.Array[value.Offset + 4]; }
        }

        public override int ValueLength
        {
            get { return 5; }
        }

        /// <summary>
        /// Read by MatchKeyToSubclass when the failed flag is set; false keeps this type out of
        /// that branch.
        /// </summary>
        public static bool FullFailure
        {
            get { return false; }
        }

        public static int Length
        {
            get { return new AirUpdateStatusFailureReason().ValueLength; }
        }

        public static AirUpdateStatusFailureReason Make(ArraySegment<byte> value)
        {
            return new AirUpdateStatusFailureReason(value);
        }
    }

    /// <summary>
    /// The 1-byte form of the failure-reason atom, holding only a reason and no device id. It is
    /// selected when the failed flag is set.
    /// </summary>
    public class AirUpdateStatusFullFailureReason : AirUpdateStatusAtom
    {
        public AirUpdateStatusFullFailureReason()
        {
        }

        public AirUpdateStatusFullFailureReason(ArraySegment<byte> v) : base(v)
        {
        }

        public static AirUpdateStatusKey Key { get { return AirUpdateStatusKey.FailureReason; } }

        public AirStartUpdateFailureReason FailureReason
        {
            get { return (AirStartUpdateFailureReason) value.Array[value.Offset]; }
        }

        public override int ValueLength
        {
            get { return 1; }
        }

        /// <summary>
        /// True makes this the type MatchKeyToSubclass returns for FailureReason when the failed
        /// flag is set.
        /// </summary>
        public static bool FullFailure
        {
            get { return true; }
        }

        public static int Length
        {
            get { return new AirUpdateStatusFullFailureReason().ValueLength; }
        }

        public static AirUpdateStatusFullFailureReason Make(ArraySegment<byte> value)
        {
            return new AirUpdateStatusFullFailureReason(value);
        }
    }

    /// <summary>
    /// A 2-byte big-endian count read through the property named FailureCount and exposed as Count.
    /// </summary>
    public class AirUpdateStatusNonParticipatingCount : AirUpdateStatusAtom, ICount
    {
        public AirUpdateStatusNonParticipatingCount()
        {
        }

        public AirUpdateStatusNonParticipatingCount(ArraySegment<byte> v) : base(v)
        {
        }

        public static AirUpdateStatusKey Key { get { return AirUpdateStatusKey.NonParticipatingDeviceCount; } }

        [CLSCompliant(false)]
        public ushort FailureCount
        {
            get { return BitHelper.BigEndian.ToUInt16(value.Array, value.Offset); }
        }

        public override int ValueLength
        {
            get { return 2; }
        }

        public int Count
        {
            get { return FailureCount; }
        }

        public static int Length
        {
            get { return new AirUpdateStatusNonParticipatingCount().ValueLength; }
        }

        public static AirUpdateStatusNonParticipatingCount Make(ArraySegment<byte> value)
        {
            return new AirUpdateStatusNonParticipatingCount(value);
        }
    }

    /// <summary>
    /// A 2-byte big-endian count of delivered packets, exposed as Count.
    /// </summary>
    public class AirUpdateStatusOtaPacketsDelivered : AirUpdateStatusAtom, ICount
    {
        public AirUpdateStatusOtaPacketsDelivered()
        {
        }

        public AirUpdateStatusOtaPacketsDelivered(ArraySegment<byte> v) : base(v)
        {
        }

        public static AirUpdateStatusKey Key { get { return AirUpdateStatusKey.OtaPacketsDelivered; } }

        [CLSCompliant(false)]
        public ushort PacketsDelivered
        {
            get { return BitHelper.BigEndian.ToUInt16(value.Array, value.Offset); }
        }

        public override int ValueLength
        {
            get { return 2; }
        }

        public int Count
        {
            get { return PacketsDelivered; }
        }

        public static int Length
        {
            get { return new AirUpdateStatusOtaPacketsDelivered().ValueLength; }
        }

        public static AirUpdateStatusOtaPacketsDelivered Make(ArraySegment<byte> value)
        {
            return new AirUpdateStatusOtaPacketsDelivered(value);
        }
    }

    /// <summary>
    /// A 2-byte big-endian count of failed packets, exposed as Count.
    /// </summary>
    public class AirUpdateStatusOtaPacketsFailed : AirUpdateStatusAtom, ICount
    {
        public AirUpdateStatusOtaPacketsFailed()
        {
        }

        public AirUpdateStatusOtaPacketsFailed(ArraySegment<byte> v) : base(v)
        {
        }

        public static AirUpdateStatusKey Key { get { return AirUpdateStatusKey.OtaPacketsFailed; } }

        [CLSCompliant(false)]
        public ushort PacketsFailed
        {
            get { return BitHelper.BigEndian.ToUInt16(value.Array, value.Offset); }
        }

        public override int ValueLength
        {
            get { return 2; }
        }

        public int Count
        {
            get { return PacketsFailed; }
        }

        public static int Length
        {
            get { return new AirUpdateStatusOtaPacketsFailed().ValueLength; }
        }

        public static AirUpdateStatusOtaPacketsFailed Make(ArraySegment<byte> value)
        {
            return new AirUpdateStatusOtaPacketsFailed(value);
        }
    }
}
