/*
 * Walks a byte buffer of identifier and value pairs, after an optional leading version byte, and
 * passes each pair to a callback. The static instances configure the version check, the known
 * identifiers and the length of each value for status, capabilities, version, health and effect
 * payloads.
 */
using System;
using System.Linq;
using ZalviRen.nLight.SensorNet.Capabilities;
using ZalviRen.nLight.SensorNet.KeyValueHealth;
using ZalviRen.nLight.SensorNet.Status;
using ZalviRen.nLight.SensorNet.TriggerEffect;

namespace ZalviRen.nLight.SensorNet.Packets
{
	public class KeyValueParser
	{
		protected Func<int, bool> IsValidVersion { get; set; }
		protected Func<int, bool> IsValidIdentifier { get; set; }
		protected Func<int, int> GetIdentifierLength { get; set; }
		protected bool HasVersionByte { get; set; }
		protected bool VersionByteIsOptional { get; set; }

		public void Parse(Byte[] bytes, Action<int, Byte[]> receiveKeyValue)
		{
			Parse(new ArraySegment<Byte>(bytes), receiveKeyValue);
		}

		private bool HealthHasVersionByte(ArraySegment<Byte> bytes)
		{
			// For health payloads, a first byte of 1 means there is no version byte.
			return bytes.Array[bytes.Offset] != 1;
		}
		public void Parse(ArraySegment<Byte> bytes, Action<int, Byte[]> receiveKeyValue)
		{
			//Parsing the data
			var idx = 1;
			// idx starts at 1 to skip the version byte. It drops to 0 when there is no version
			// byte, or when the byte is optional and the first byte is 1.
			if (!HasVersionByte || (VersionByteIsOptional && !HealthHasVersionByte(bytes)))
				idx--;

			//Check for valid version
			if( HasVersionByte )
			{
				var version = bytes.Array[bytes.Offset];
				if (!IsValidVersion(version))
					return;
			}

			// Parsing stops quietly at the first unknown identifier, and nothing after it is
			// reported.
			while (idx < bytes.Count)
			{
				int identifier = bytes.Array[bytes.Offset + idx++];

				//Stop at the first unknown identifier, its length cannot be determined
				if (!IsValidIdentifier(identifier))
					break;

				int length = GetIdentifierLength(identifier);

				// A value that runs past the end of the buffer throws FormatException; pairs
				// already passed to the callback stay delivered.
				if (bytes.Count < idx + length)
					throw new FormatException($"Received poorly formatted byte array: identifier {identifier} ended abruptly");
				var value = new byte[length];

				Array.ConstrainedCopy(bytes.Array, bytes.Offset + idx, value, 0, value.Length);
				// Each callback gets its own copy of the value bytes.
				receiveKeyValue(identifier, value);

				//Move to the next value
				idx += length;
			}
		}

		public static KeyValueParser Status = new KeyValueParser
		{
			HasVersionByte = true,
			VersionByteIsOptional = false,
			IsValidVersion = k => k < 0x16,
			IsValidIdentifier = k => StatusHelper.IsKnownIdentifier((StatusIdentifier)k),
			GetIdentifierLength = k => StatusHelper.GetDataLength((StatusIdentifier)k)
		};


		public static KeyValueParser Capabilities = new KeyValueParser
		{
			HasVersionByte = true,
			VersionByteIsOptional = false,
			IsValidVersion = k => k < 2,
			IsValidIdentifier = k => k <= CapabilityField.MaxIdentifierKnownToSensorView,
			GetIdentifierLength = k => new CapabilityField((CapabilityType)k).Length
		};


		/// <summary>
		/// Identifier 0 carries no value bytes, and every other defined identifier carries 9.
		/// </summary>
		public static KeyValueParser Versions = new KeyValueParser
		{
			HasVersionByte = false,
			IsValidIdentifier = k => Enum.IsDefined(typeof(VersionType), k),
			GetIdentifierLength = k => k == 0 ? 0 : 9
		};


		public static KeyValueParser Health = new KeyValueParser
		{
			HasVersionByte = true,
			VersionByteIsOptional = true,
			IsValidVersion = k => k <= 0x02,
			IsValidIdentifier = k => k <= HealthField.MaxIdentifierKnownToSensorView,
			GetIdentifierLength = k => HealthIdentifierAttribute.FromType((HealthIdentifier)k).Length
		};

		public static KeyValueParser Effects = new KeyValueParser
		{
			HasVersionByte = false,
			IsValidIdentifier = k => Enum.IsDefined(typeof(EffectType), k),
			GetIdentifierLength = k => Effect.GetLength((EffectType)k)
		};
	}
}
