/*
 * Splits an event-read response into at most five six-byte EnOceanEventPayload records. It yields
 * them lazily and stops at the first empty record.
 */
using System;
using System.Collections.Generic;

namespace ZalviRen.nLight.SensorNet.Packets.EnOcean
{
    public class ReadEnOceanEventsPayload : ImmutableBinaryChunk
    {
        public ReadEnOceanEventsPayload(byte[] payloadBytes)
            : base(payloadBytes)
        {
        }

        public ReadEnOceanEventsPayload(ArraySegment<byte> payloadSegment)
            : base(payloadSegment)
        {
        }

        public ReadEnOceanEventsPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
            : base(chunk, offset, count)
        {
        }

        protected ReadEnOceanEventsPayload(byte[] payloadBytes, bool untrustedInputSource)
            : base(payloadBytes, untrustedInputSource)
        {
        }

        public IEnumerable<EnOceanEventPayload> GetEvents()
        {
            // Record i starts at i * 6, so the fifth record covers bytes 24 to 29. The payload
            // must be long enough for every record that is read before an empty one appears.
            for (int i = 0; i < 5; ++i)
            {
                var evt = new EnOceanEventPayload(GetBytes(i * 6, 6));

                if (evt.IsEmpty)
                {
                    yield break;
                }

                yield return evt;
            }
        }
    }
}
