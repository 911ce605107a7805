/*
 * Builds a configuration AppKey Add message whose parameters are a 3-byte index field followed by
 * a 16-byte key, 19 bytes after the opcode.
 */
using System;
using System.Linq;
using ZalviRen.WRC.Core.Models.Mesh;

namespace ZalviRen.WRC.Core.Payloads.ConfigurationServer
{
	/// <summary>
	/// This opcode contains parameters that are sensitive to invalid access.
	/// </summary>
	public class AppKeyAddPayload : BaseSIGPayload
	{
		private static readonly Opcode PayloadOpcode = Opcode.ConfigAppKeyAdd;
		private const int DataSizeIndex = 3;
        private const int DataSize = 16;

        public AppKeyAddPayload(byte[] netKeyIndexAndAppKeyIndex, byte[] appKey) 
			: base(PayloadOpcode, new[] { netKeyIndexAndAppKeyIndex, appKey })
        {
			// The base constructor has already concatenated the bytes, so a wrong length throws
			// only after that step and no payload is created.
			if (netKeyIndexAndAppKeyIndex.Length != DataSizeIndex) { throw new ArgumentOutOfRangeException($"Index Data must be {DataSizeIndex} bytes"); }
			if (appKey.Length != DataSize) { throw new ArgumentOutOfRangeException($"Data must be {DataSize} bytes"); }
        }

		public byte[] NetKeyIndexAndAppKeyIndex => Data.Take(DataSizeIndex).ToArray();
		/// <summary>
		/// Everything after the first three data bytes, which the constructor limits to exactly 16.
		/// </summary>
		public byte[] AppKey => Data.Skip(DataSizeIndex).ToArray();
	}
}
