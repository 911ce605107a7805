/*
 * Encodes and decodes a 14-byte firmware version record: a four-byte device ID at offset 0, a
 * one-byte version key at offset 4 and a nine-byte version at offset 5. The getters read those
 * same fixed ranges that FromValues writes.
 */
namespace ZalviRen.nLight.SensorNet.Packets.AirEcy {
	using System;
	using ZalviRen.nLight.Ids;

	public class DeviceFirmwareVersionPayload : SimpleBinaryChunk {
		public DeviceFirmwareVersionPayload(byte[] payloadBytes)
			: base(payloadBytes) {
		}

		public DeviceFirmwareVersionPayload(ArraySegment<byte> payloadSegment)
			: base(payloadSegment) {
		}

		public DeviceFirmwareVersionPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
			: base(chunk, offset, count) {
		}

		protected DeviceFirmwareVersionPayload(byte[] payloadBytes, bool untrustedInputSource)
			: base(payloadBytes, untrustedInputSource) {
		}

		/// <summary>
		/// Reads bytes 0-3 and builds the device ID from them.
		/// </summary>
		public DeviceId GetDeviceId() {
			return new DeviceId(this.GetBytes(0, 4));
		}

		public VersionType GetVersionKey() {
			return (VersionType)this.GetBytes(4, 1)[0];
		}

		/// <summary>
		/// Takes bytes 5-13, the rest of the 14-byte record.
		/// </summary>
		public NumericVersion GetVersion() {
			return new NumericVersion(this.GetBytes(5, 9));
		}

		public static DeviceFirmwareVersionPayload FromValues(DeviceId deviceId, VersionType versionKey, NumericVersion versionData) {
			byte[] payload = new byte[14];
			// Array.CopyTo throws if the device ID or version bytes do not fit between their start
			// offset and the end of the 14-byte buffer.
			deviceId.ToBytes().CopyTo(payload, 0);
			payload[4] = (byte)versionKey;
			versionData.GetBytes().CopyTo(payload, 5);
			return new DeviceFirmwareVersionPayload(payload);
		}
	}
}
