/*
 * Builds a Light LC Property Set message, acknowledged or unacknowledged depending on the flag. It
 * carries a reversed two-byte state identifier followed by the value bytes in reverse order.
 */
using System.Linq;
using ZalviRen.Utils.Bits;
using ZalviRen.WRC.Core.Mesh;
using ZalviRen.WRC.Core.Models.Mesh;

namespace ZalviRen.WRC.Core.Payloads.LightLCSetupServer
{
	public class PropertySetPayload : BaseSIGPayload
	{
		public PropertySetPayload(State state, byte[] value, bool acknowledged) 
            : base(acknowledged ? Opcode.LightLCPropertySet : Opcode.LightLCPropertySetUnacknowledged, 
                  new[] { BitHelper.UInt16ToBytes((ushort)state).Reverse().ToArray(), value.Reverse().ToArray() })
        { }

		public State State => (State)BitHelper.BytesToUInt16(Data.Take(2).Reverse().ToArray());
		/// <summary>
		/// Reverses the bytes after the state back, so the result matches the array given to the
		/// constructor. For example, [1,2] is stored as 2,1 and returned as [1,2].
		/// </summary>
		public byte[] ValueBytes => Data.Skip(2).Reverse().ToArray();
	}
}
