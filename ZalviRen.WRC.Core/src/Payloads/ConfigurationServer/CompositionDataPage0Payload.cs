/*
 * Accepts composition data status bytes for page 0 only and hands the bytes after the page byte to
 * CompositionDataPage0.
 */
using System;
using ZalviRen.WRC.Core.Nodes;

namespace ZalviRen.WRC.Core.Payloads.ConfigurationServer
{
    public class CompositionDataPage0Payload : CompositionDataPayload
	{
		public readonly CompositionDataPage0 CompositionDataPage0;

        public CompositionDataPage0Payload(byte[] data) : base(data)
        {
			// The base constructor has already required at least one data byte, so PageIndex can
			// be read here.
			if (PageIndex != 0) { throw new ArgumentOutOfRangeException("Page number must be 0"); }

			CompositionDataPage0 = new CompositionDataPage0(CompositionData);
		}
    }
}
