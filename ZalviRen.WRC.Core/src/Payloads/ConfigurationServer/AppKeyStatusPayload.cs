/*
 * Wraps a configuration AppKey Status message of exactly four data bytes after the opcode. It is
 * either built from those data bytes or parsed from a full message by TryParse.
 */
using System;
using System.Linq;
using ZalviRen.WRC.Core.Models.Mesh;

namespace ZalviRen.WRC.Core.Payloads.ConfigurationServer
{
	/// <summary>
	/// This opcode is used to generate AppKeyStatus Payload.
	/// </summary>
	public class AppKeyStatusPayload : BaseSIGPayload
	{
		private static readonly Opcode PayloadOpcode = Opcode.ConfigAppKeyStatus;
		private const int DataSize = 4;
		public AppKeyStatusPayload(byte[] data) : base(PayloadOpcode, new[] { data})
		{
			if (data.Length != DataSize) { throw new ArgumentOutOfRangeException($"Data must be {DataSize} bytes"); }
		}

		public static bool TryParse(byte[] data, out AppKeyStatusPayload payload)
		{
			var opcodeLen = PayloadOpcode.ToBytes().Length;

			payload = null;

			// Null, the exact length and the opcode prefix are checked before constructing. Wrong
			// input therefore returns false instead of reaching the constructor's exception.
			if (data != null
			    && data.Length == DataSize + opcodeLen 
				&& data.Take(opcodeLen).SequenceEqual(PayloadOpcode.ToBytes()))
			{
				payload = new AppKeyStatusPayload(data.Skip(opcodeLen).ToArray());
			}

			return payload != null;
		}

		/// <summary>
		/// The first data byte is cast to ProfileStatusCode without a range check.
		/// </summary>
		public ProfileStatusCode Status => (ProfileStatusCode) Data[0];
	}
}
