/*
 * Wraps a Sensor Descriptor Status message and parses the bytes after the opcode into a list of
 * sensor descriptors.
 */
using System.Collections.Generic;
using System.Linq;
using ZalviRen.WRC.Core.Models.Mesh;
using ZalviRen.WRC.Core.Nodes;

namespace ZalviRen.WRC.Core.Payloads.SensorServer
{
	public class DescriptorStatusPayload : BaseSIGPayload
	{
		private static readonly Opcode PayloadOpcode = Opcode.SensorDescriptorStatus;

		public DescriptorStatusPayload(byte[] data) 
            : base(PayloadOpcode, new[] { data })
        { }

		public static bool TryParse(byte[] data, out DescriptorStatusPayload payload)
		{
			var opcodeLen = PayloadOpcode.ToBytes().Length;

			payload = null;

			// Only the opcode prefix is required, so a message with nothing after the opcode
			// parses with empty data.
			if (data != null
				&& data.Length >= opcodeLen
				&& data.Take(opcodeLen).SequenceEqual(PayloadOpcode.ToBytes()))
			{
				payload = new DescriptorStatusPayload(data.Skip(opcodeLen).ToArray());
			}

			return payload != null;
		}

		/// <summary>
		/// Parsed by SensorDescriptor.FromData on every access, from a fresh copy of the data.
		/// </summary>
		public List<SensorDescriptor> Descriptors => SensorDescriptor.FromData(Data);
	}
}
