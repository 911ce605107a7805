/*
 * Builds a Sensor Descriptor Get message that consists of the opcode alone.
 */
using ZalviRen.WRC.Core.Models.Mesh;


namespace ZalviRen.WRC.Core.Payloads.SensorServer
{
	public class DescriptorGetPayload : BaseSIGPayload
	{
		public DescriptorGetPayload() : base(Opcode.SensorDescriptorGet)
		{ }
	}
}
