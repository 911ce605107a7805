using System;
using System.Linq;
using ZalviRen.WRC.Core.Models.Mesh;

namespace ZalviRen.WRC.Core.Payloads.ConfigurationServer
{
    /// <summary>
    /// Composition Data Status is an unacknowledged message used to report a page of a Device (Element) Composition Data private state.
    /// </summary>
    public class CompositionDataPayload : BaseSIGPayload
	{
		public CompositionDataPayload(byte[] data) : base(Opcode.ConfigCompositionDataStatus, new[] { data })
        {
			// Needs at least the page byte. A payload with only that byte has empty
			// CompositionData.
			if (data.Length < 1) { throw new ArgumentOutOfRangeException("Data must be at least 1 byte"); }
		}

		public int PageIndex => PageNumber;
		private int PageNumber => Data[0];
		public byte[] CompositionData => Data.Skip(1).ToArray();
	}
}
