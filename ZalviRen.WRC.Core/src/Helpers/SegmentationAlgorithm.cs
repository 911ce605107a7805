/*
 * Splits a payload into segments of at most 19 data bytes, each prefixed by one header byte. The
 * header's top two bits carry the segment status and its low two bits the payload type.
 * SegmentStatusMask isolates the status bits.
 */
using ZalviRen.Utils.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ZalviRen.WRC.Core.Helpers
{
    public class SegmentationAlgorithm
    {
        private const int MaxPayloadLength = 19;

        private byte[] _payloadBytes;
        public bool IsMultipart { get; private set; }
        private PayloadType _payloadType;

        public const byte SegmentStatusMask = 0b_11_000000;

        public enum PayloadType : byte
        {
            NetworkPdu = 0b00,
            MeshBeacon = 0b01,
            ProxyConfiguration = 0b10,
            ProvisioningPdu = 0b11,
            DecisionMade = ProvisioningPdu
        }

        public enum PayloadSegmentStatus : byte
        {
            Single = 0b00_000000,
            Start = 0b01_000000,
            Continue = 0b10_000000,
            Finish = 0b11_000000
        }

        public SegmentationAlgorithm(byte[] payloadBytes, PayloadType payloadType)
        {
            _payloadBytes = payloadBytes;
            // A payload of 19 bytes or fewer is sent as one segment with status Single.
            IsMultipart = _payloadBytes.Length > MaxPayloadLength;
            _payloadType = payloadType;
        }

        public List<byte[]> GetSegments()
        {
            var returnValues = new List<byte[]>();

            var segments = _payloadBytes.Chunk(MaxPayloadLength).ToArray();
            var segmentCount = segments.Count();

            for (int i = 0; i < segmentCount; i++)
            {
                byte segmentByte = 0b00_000000;
                // Example: 45 bytes with ProvisioningPdu split into 19, 19 and 7 bytes with
                // headers 0x43, 0x83 and 0xC3; a single chunk keeps status 0, giving 0x03.
                if (segmentCount > 1)
                {
                    if (i == 0)
                        segmentByte = (byte)PayloadSegmentStatus.Start;
                    else if (i == segmentCount - 1)
                        segmentByte = (byte)PayloadSegmentStatus.Finish;
                    else
                        segmentByte = (byte)PayloadSegmentStatus.Continue;
                }

                segmentByte = (byte)(segmentByte | (byte)_payloadType);

                // Each output array is the chunk shifted right by one byte, with the header in
                // byte 0.
                var payload = new byte[segments[i].Count() + 1];
                System.Buffer.BlockCopy(segments[i], 0, payload, 1, segments[i].Count());
                payload[0] = segmentByte;

                returnValues.Add(payload);
            }

            return returnValues;
        }
    }
}
