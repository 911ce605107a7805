/*
 * Wraps a Light LC Property Status message made of a reversed two-byte state identifier followed
 * by at least one value byte. The constructor takes data without the opcode. TryParse takes a full
 * message and strips the opcode before constructing.
 */
using System;
using System.Linq;
using ZalviRen.Utils.Bits;
using ZalviRen.WRC.Core.Mesh;
using ZalviRen.WRC.Core.Models.Mesh;

namespace ZalviRen.WRC.Core.Payloads.LightLCSetupServer
{
	public class PropertyStatusPayload : BaseSIGPayload
	{
		private static readonly Opcode PayloadOpcode = Opcode.LightLCPropertyStatus;
		private const int DataSizeMin = 3;

		public PropertyStatusPayload(byte[] data) 
            : base(PayloadOpcode, new[] { data })
        {
			// Three bytes are the two-byte state plus at least one value byte; shorter data throws
			// after the base has already copied it.
			if (data.Length < DataSizeMin) { throw new ArgumentOutOfRangeException($"Data must be at  least {DataSizeMin} bytes"); }
		}

		public static bool TryParse(byte[] data, out PropertyStatusPayload payload)
		{
			var opcodeLen = PayloadOpcode.ToBytes().Length;

			payload = null;

			// Length and opcode are checked first, so null, short or foreign messages return false
			// instead of throwing.
			if (data != null
				&& data.Length >= DataSizeMin + opcodeLen
				&& data.Take(opcodeLen).SequenceEqual(PayloadOpcode.ToBytes()))
			{
				payload = new PropertyStatusPayload(data.Skip(opcodeLen).ToArray());
			}

			return payload != null;
		}

		public State State => (State)BitHelper.BytesToUInt16(Data.Take(2).Reverse().ToArray());
		/// <summary>
		/// Returns the value bytes in the reverse of their stored order.
		/// </summary>
		public byte[] ValueBytes => Data.Skip(2).Reverse().ToArray();
	}
}
