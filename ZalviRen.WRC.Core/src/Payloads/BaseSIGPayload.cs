/*
 * Builds a payload as the opcode's bytes followed by each parameter array in order. It reads the
 * parameters back by skipping as many bytes as the opcode encodes to. It also converts model
 * identifiers between enum values and reversed two- or four-byte forms for subclasses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalviRen.Utils.Bits;
using ZalviRen.WRC.Core.Models;
using ZalviRen.WRC.Core.Models.Mesh;

namespace ZalviRen.WRC.Core.Payloads
{
    public class BaseSIGPayload : BaseImmutablePayload
    {
        /// <summary>
        /// Arrays are appended in the order given, and an empty array adds nothing.
        /// </summary>
        private static byte[] ConcatParameters(Opcode opcode, params byte[][] arrays)
        {
            var temp = new List<byte>();

            temp.AddRange(opcode.ToBytes());

            foreach (var array in arrays)
            {
                temp.AddRange(array);
            }

            return temp.ToArray();
        }

        public readonly Opcode Opcode;

        /// <summary>
        /// Passes a single empty array, so the payload is just the opcode bytes.
        /// </summary>
        public BaseSIGPayload(Opcode opcode) : this(opcode, new byte[][]{new byte[0]}) { }

        public BaseSIGPayload(Opcode opcode, string data)
            : this(opcode, new[] { BitHelper.HexToBytes(data) })
        { }

        public BaseSIGPayload(Opcode opcode, params byte[][] data)
            : base(ConcatParameters(opcode, data))
        {
            Opcode = opcode;
        }

        public byte[] Data
        {
            get
            {
                // Recomputed on every access from a fresh copy of the bytes.
                return GetBytes().Skip(Opcode.ToBytes().Length).ToArray();
            }
        }

		protected static byte[] BytesFromModelId(ModelId modelId)
		{
			var intValue = (int) (modelId);
			// Values up to 65535 take two bytes and larger ones take four; in both cases
			// BitHelper's byte order is reversed.
			return intValue <= ushort.MaxValue 
				? BitHelper.UInt16ToBytes((ushort) intValue).Reverse().ToArray() 
				: BitHelper.UInt32ToBytes((uint) intValue).Reverse().ToArray();
		}

		protected static ModelId ModelIdFromBytes(byte[] bytes)
		{
			var d = bytes.Length;
			// Any length other than 2 or 4 gives ModelId.Invalid, and a decoded number not defined
			// in ModelId gives ModelId.Unknown.
			if (d != 2 && d != 4) return ModelId.Invalid;

			var revBytes = bytes.Reverse().ToArray();
			var intBT = (int) (d == 2 ? BitHelper.BytesToUInt16(revBytes) : BitHelper.BytesToUInt32(revBytes));
			return Enum.IsDefined(typeof(ModelId), intBT) ? (ModelId) intBT : ModelId.Unknown;
		}
	}
}
