using System;
using ZalviRen.WRC.Core.Models.Mesh;

namespace ZalviRen.WRC.Core.Payloads.ConfigurationServer
{
    /// <summary>
    /// Composition Data Get is an acknowledged message used to read a Page of a Device (Element) Composition Data private state.
    /// </summary>
    public class CompositionDataGetPayload : BaseSIGPayload
	{
		/// <summary>
		/// Default constructor which requests the first available page of data
		/// </summary>
		public CompositionDataGetPayload() : this(0)
        { }

		/// <summary>
		/// Constructor with input parameter which requests the specified page of data
		/// </summary>
		/// <param name="pageIndex">Page number being requested</param>
        public CompositionDataGetPayload(int pageIndex)
            : base(Opcode.ConfigCompositionDataGet, new[] {new[] {(byte) pageIndex}})
        {
			// The cast to byte runs before this check, so a value such as 256 becomes 0 in the
			// bytes before the exception is thrown.
			if (pageIndex != 0) { throw new ArgumentOutOfRangeException($"Only valid page number is {0}"); }
		}

		private int PageNumber => Data[0];

		public int PageIndex => PageNumber;
	}
}
