/*
 * Wraps the device-type code of a firmware branch: three characters for nLight or four for nLight
 * AIR. Four-character AIR codes can also be read as hex, giving an AirDeviceType, a byte array or
 * an integer, and the integer form backs the comparison against an int. Equality, the operators
 * and the hash code all come from the same ordinal text, so equal instances hash alike.
 */
using System;
using ZalviRen.nLight.Ids;
using ZalviRen.Utils.Bits;
using System.Text;

namespace ZalviRen.nLight.SensorNet
{
    public class FirmwareDeviceType
    {
        public readonly string TypeString;

        public FirmwareDeviceType(string typeString)
        {
            if (typeString == null)
            {
                throw new System.ArgumentNullException("typeString");
            }

            // Only the length is checked here; whether an AIR code is valid hex is checked later,
            // in GetAirType.
            if (typeString.Length < 3 || typeString.Length > 4)
            {
                throw new System.ArgumentException("Device type must be 3 ASCII bytes for nLight or 4 for nLight AIR", "typeString");
            }

            TypeString = typeString;
        }

        /// <summary>
        /// Both checks run before AirDeviceType is built, so a three-character nLight code or
        /// non-hex text raises InvalidOperationException.
        /// </summary>
        public AirDeviceType GetAirType()
        {
            if (TypeString.Length != 4)
            {
                throw new InvalidOperationException("Not a valid nLight AIR device type");
            }

            if (!BitHelper.IsHex(TypeString))
            {
                throw new InvalidOperationException("Could not interpret this device type as a 2-byte hex value");
            }

            return new AirDeviceType(TypeString);
        }

        public int GetAirTypeInt()
        {
            return GetAirTypeBytes().BytesToUInt16();
        }

        /// <summary>
        /// Reads the type text as hex, two characters per byte, so a four-character AIR code yields
        /// two bytes, which GetAirTypeInt combines with BytesToUInt16.
        /// </summary>
        public byte[] GetAirTypeBytes()
        {
            return BitHelper.HexToBytes(TypeString);
        }

        /// <summary>
        /// UTF-8 gives one byte per ASCII character, so three or four bytes; FirmwareBranch.ToBytes
        /// copies them after the board bytes.
        /// </summary>
        public byte[] ToBytes()
        {
            return Encoding.UTF8.GetBytes(TypeString);
        }

        public override string ToString()
        {
            return TypeString;
        }

        public override bool Equals(object obj)
        {
            if (obj == null) {
                return false;
            }

            return Equals((FirmwareDeviceType) obj);
        }

        public bool Equals(FirmwareDeviceType other)
        {
            // Types are compared by their text.
            return string.Equals(ToString(), other.ToString(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Two nulls are equal and a single null is not; unlike Equals, this also requires both
        /// operands to have the same runtime type before the ordinal text comparison.
        /// </summary>
        public static bool operator ==(FirmwareDeviceType type1, FirmwareDeviceType type2)
        {
            if (ReferenceEquals(type1, null)) {
                return ReferenceEquals(type2, null);
            }
            if (ReferenceEquals(type2, null)) {
                return ReferenceEquals(type1, null);
            }
            if (type1.GetType() != type2.GetType()) {
                return false;
            }

            return string.Equals(type1.ToString(), type2.ToString(), StringComparison.Ordinal);
        }

        public static bool operator !=(FirmwareDeviceType type1, FirmwareDeviceType type2)
        {
            return !(type1 == type2);
        }

        public static bool operator ==(FirmwareDeviceType type1, string type2)
        {
            if (ReferenceEquals(type1, null)) return type2 == null;
            if (type2 == null) return ReferenceEquals(type1, null);
            return type1.TypeString == type2;
        }

        public static bool operator !=(FirmwareDeviceType board1, string type2)
        {
            return !(board1 == type2);
        }

        public static bool operator ==(FirmwareDeviceType type1, int type2)
        {
            if (ReferenceEquals(type1, null)) {
                return ReferenceEquals(type2, null);
            }
            if (ReferenceEquals(type2, null)) {
                return ReferenceEquals(type1, null);
            }

            return type1.GetAirTypeInt() == type2;
        }

        public static bool operator !=(FirmwareDeviceType board1, int type2)
        {
            return !(board1 == type2);
        }

        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }
    }
}
