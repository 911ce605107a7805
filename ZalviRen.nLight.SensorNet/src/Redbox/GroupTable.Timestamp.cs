/*
 * Stores a point in time as whole minutes since a fixed UTC Epoch, limited to the 24-bit range so
 * it fits the three bytes written by ToBytes. DateTime values are converted through universal time
 * and truncated to the minute, and equality, hash code and ordering all reduce to the stored
 * minute count.
 */
using System;
using ZalviRen.Utils.Bits;

namespace ZalviRen.nLight.SensorNet.Redbox
{
    public class GroupTableTimestamp : IComparable<GroupTableTimestamp>
    {
        public static readonly DateTime Epoch = new DateTime(2016, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        public int MinutesSinceEpoch { get; private set; }

        public GroupTableTimestamp(int minutesSinceEpoch)
        {
            if (minutesSinceEpoch < 0)
            {
                throw new ArgumentOutOfRangeException("minutesSinceEpoch", "Cannot have timestamp from before epoch");
            }
            // 0x00FFFFFF is 16,777,215 minutes, roughly 31.9 years past the Epoch.
            if (minutesSinceEpoch > 0x00FFFFFF)
            {
                throw new ArgumentOutOfRangeException("minutesSinceEpoch", "Timestamp could not fit in 3 bytes");
            }

            MinutesSinceEpoch = minutesSinceEpoch;
        }

        public static GroupTableTimestamp Now()
        {
            return FromDateTime(DateTime.UtcNow);
        }

        public static GroupTableTimestamp FromDateTime(DateTime dt)
        {
            // Unspecified is rejected because ToUniversalTime would treat such a value as local
            // time. The cast truncates, so 90.98 elapsed minutes gives 90.
            if (dt.Kind == DateTimeKind.Unspecified)
            {
                throw new ArgumentException("Cannot use unspecified DateTimeKind");
            }

            return new GroupTableTimestamp((int)(dt.ToUniversalTime() - Epoch).TotalMinutes);
        }

        public DateTime ToDateTime()
        {
            return Epoch.AddMinutes(MinutesSinceEpoch);
        }

        /// <summary>
        /// A value above the 24-bit limit, or one that turns negative when cast to int, is rejected
        /// by the constructor.
        /// </summary>
        public static GroupTableTimestamp FromBytes(byte[] bytes)
        {
            return new GroupTableTimestamp((int)bytes.BytesToUInt32());
        }

        public byte[] ToBytes()
        {
            // Only elements 1 to 3 of the four-byte form are returned, matching the three-byte
            // limit enforced in the constructor.
            var bytes = BitHelper.UInt32ToBytes((uint)MinutesSinceEpoch);
            return new[] { bytes[1], bytes[2], bytes[3] };
        }

        public int CompareTo(GroupTableTimestamp other)
        {
            return GetHashCode().CompareTo(other.GetHashCode());
        }

        public override bool Equals(object obj)
        {
            return Equals((GroupTableTimestamp)obj);
        }

        public bool Equals(GroupTableTimestamp other)
        {
            return this == other;
        }

        public static bool operator ==(GroupTableTimestamp id1, GroupTableTimestamp id2)
        {
            if (object.Equals(id1, null) && object.Equals(id2, null))  return true;
            if (id1?.GetType() != id2?.GetType()) return false;

            return id1.GetHashCode() == id2.GetHashCode();
        }

        public static bool operator !=(GroupTableTimestamp id1, GroupTableTimestamp id2)
        {
            return !(id1 == id2);
        }

        public override int GetHashCode()
        {
            return MinutesSinceEpoch;
        }
    }
}
