/*
 * Builds a Light LC Property Get message whose only parameter is the two-byte state identifier, in
 * the reverse of BitHelper's UInt16 byte order.
 */
using System.Linq;
using ZalviRen.Utils.Bits;
using ZalviRen.WRC.Core.Mesh;
using ZalviRen.WRC.Core.Models.Mesh;

namespace ZalviRen.WRC.Core.Payloads.LightLCSetupServer
{
    public class PropertyGetPayload : BaseSIGPayload
	{
		public PropertyGetPayload(State state) : base(Opcode.LightLCPropertyGet, 
            new[] { BitHelper.UInt16ToBytes((ushort)state).Reverse().ToArray() })
        { }

		/// <summary>
		/// Reverses the first two data bytes again before decoding, which undoes the constructor's
		/// reversal.
		/// </summary>
		public State State => (State)BitHelper.BytesToUInt16(Data.Take(2).Reverse().ToArray());
	}
}
