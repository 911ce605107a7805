/*
 * Builds the actuate command (command ID 0x2000) from a four-byte parameter block and wraps the
 * header that AduraCommandPayload.FromValues frames around it. The constructors only pass their
 * input on to the base class.
 */
namespace ZalviRen.nLight.SensorNet.Packets.Adura {
	using System;
	using System.Collections.Generic;
	using ZalviRen.Utils.Bits;

	public class AduraActuatePayload : AduraCommandPayload {
		private const int PayloadLength = 4;

		public AduraActuatePayload(byte[] payloadBytes)
			: base(payloadBytes) {
		}

		public AduraActuatePayload(ArraySegment<byte> payloadSegment)
			: base(payloadSegment) {
		}

		public AduraActuatePayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
			: base(chunk, offset, count) {
		}

		protected AduraActuatePayload(byte[] payloadBytes, bool untrustedInputSource)
			: base(payloadBytes, untrustedInputSource) {
		}


		/// <summary>
		/// Parameter layout: bytes 0-1 hold target as a little-endian ushort, byte 2 holds action
		/// and byte 3 holds priority. Each value is cast, so only its low bits survive; for
		/// example, a target of 0x12345 is written as 0x2345.
		/// </summary>
		public static AduraActuatePayload FromValues(string destination, AduraAddressMode mode, List<int> groupIds, int target, int action, int priority) {
			byte[] payload = new byte[PayloadLength];
			new LittleEndianBitConverter().CopyBytes((ushort)target, payload, 0);
			payload[2] = (byte)action;
			payload[3] = (byte)priority;

			return new AduraActuatePayload(AduraCommandPayload.FromValues(destination, mode, groupIds, 0x2000, payload));
		}
	}
}
