/*
 * Pairs a two-byte starting address with the chunk data that follows it. FromAddressData builds
 * the address-then-data byte order that StartingAddress and ChunkData read back.
 */
using ZalviRen.nLight.SensorNet.Packets;
using System.Collections.Generic;

namespace ZalviRen.nLight.SensorNet.TriggerEffect
{
	/// <summary>
	/// Payload for PERSISTED_TRIGGER_EFFECTS_TABLE_CHUNK
	/// </summary>
	public class TriggerEffectChunk : ImmutableBinaryChunk
	{
		public TriggerEffectChunk(ImmutableBinaryChunk payload) : base(payload, 0, -1, false) { }
		public TriggerEffectChunk(byte[] payloadBytes) : base(payloadBytes, true) { }

		public byte[] StartingAddress => GetBytes(0, 2);

		public byte[] ChunkData => GetBytes(2, -1);

		public static TriggerEffectChunk FromAddressData(byte[] address, byte[] data)
		{
			List<byte> bytes = new List<byte>();
			// Only the first two address bytes are used, and a shorter array throws.
			bytes.Add(address[0]);
			bytes.Add(address[1]);
			bytes.AddRange(data);
			return new TriggerEffectChunk(bytes.ToArray());
		}
	}
}
