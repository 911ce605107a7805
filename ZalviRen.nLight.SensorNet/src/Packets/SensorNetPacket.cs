/*
 * Models a SensorNet packet and converts it to and from its wire form. The layout is sync byte
 * 0xA5, destination and source IDs at bytes 1–8, a length byte covering the whole packet, a
 * subject byte, the payload, and a two-byte checksum. FromBytes checks framing and checksum, then
 * slices the payload out of the input. GetBytes writes header and payload, then passes that span
 * to BitHelper.Checksum, and GetChecksum reads the last two bytes back. IsResponseTo and
 * RequestSubject pair replies with requests by IDs, subject and echoed payload bytes.
 */
using System;
using System.Collections.Generic;
using System.Text;

using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Comm;
using ZalviRen.Utils.Bits;
using ZalviRen.Utils.Collections;

namespace ZalviRen.nLight.SensorNet.Packets
{
    public class SensorNetPacket
    {
        public const byte SyncByte = 0xA5;
        public const int HeaderLength = 11;
        public const int ChecksumLength = 2;
        /// <summary>
        /// Fixed framing of 13 bytes: an empty payload gives a 13-byte packet, and a 5-byte payload
        /// gives 18.
        /// </summary>
        public const int HeaderAndChecksumOverhead = HeaderLength + ChecksumLength;

        /// <summary>
        /// The chunks are combined into one payload chunk by SimpleBinaryChunk.FromSegments.
        /// </summary>
        public SensorNetPacket(DeviceId destinationID, DeviceId sourceID, SensorNetSubject subject, params IList<byte>[] payloadChunks)
            : this (destinationID, sourceID, subject, SimpleBinaryChunk.FromSegments(payloadChunks)) { }
         
        public SensorNetPacket(DeviceId destinationID, DeviceId sourceID, SensorNetSubject subject, byte[] payload)
            : this(destinationID, sourceID, subject, new SimpleBinaryChunk(payload)) { }
        
        public SensorNetPacket(DeviceId destinationID, DeviceId sourceID, SensorNetSubject subject, ImmutableBinaryChunk payload = null)
        {
            DestinationID = destinationID;
            SourceID = sourceID;
            Subject = subject;
            Payload = payload;
        }        

        public DeviceId DestinationID { get; set; }
        public DeviceId SourceID { get; set; }
        public SensorNetSubject Subject { get; set; }

        private ImmutableBinaryChunk _payload;
        /// <summary>
        /// Never returns null: an unset payload reads as SimpleBinaryChunk.Empty, so Length and
        /// indexing are always usable.
        /// </summary>
        public ImmutableBinaryChunk Payload { get { return _payload ?? SimpleBinaryChunk.Empty; } set { _payload = value; } }
        /// <summary>
        /// A null array sets an empty payload. A negative length means the whole array, and the
        /// segment always starts at index 0.
        /// </summary>
        public void SetPayload(byte[] payload, int length = -1)
        {
            if (payload == null) { Payload = SimpleBinaryChunk.Empty;  return; }
            length = length < 0 ? payload.Length : length;
            var segment = new ArraySegment<byte>(payload, 0, length);
            Payload = new SimpleBinaryChunk(segment);
        }

        public static SensorNetPacket FromHex(string hex) { return SensorNetPacket.FromBytes(SimpleBinaryChunk.FromHex(hex)); }
        public static SensorNetPacket FromBytes(byte[] bytes, int offset = 0)
        {
            // Takes the rest of the array from offset onward.
            return SensorNetPacket.FromBytes(new ArraySegment<byte>(bytes, offset, bytes.Length - offset));
        }
        public static SensorNetPacket FromBytes(ArraySegment<byte> bytes)
        {
            return SensorNetPacket.FromBytes(new SimpleBinaryChunk(bytes));
        }
        public static SensorNetPacket FromBytes(ImmutableBinaryChunk bytes, int offset = 0)
        {
            AssertValidPacketFormat(bytes, offset);

            // The length byte counts the whole packet. For example, 0x12 (18) means 18 − 13 = 5
            // payload bytes.
            var length = bytes[offset + 9];

            //verify checksum
            byte c1, c2;
            // Checksums the length − 2 bytes before the checksum and compares the result,
            // big-endian, with the packet's last two bytes.
            BitHelper.Checksum(bytes, offset, length - 2, out c1, out c2);
            var expectedIP = c1 << 8 | c2;
            var actualIP = bytes[offset + length - 2] << 8 | bytes[offset + length - 1];

            if (expectedIP != actualIP)
            {
                throw new SensorNetPacketFormatException(
                    string.Format("Bad checksum in packet: expected {0:X4}, got {1:X4}", expectedIP, actualIP));
            }

            var destIP = new DeviceId(bytes.GetBytes(offset + 1, 4));
            var srcIP = new DeviceId(bytes.GetBytes(offset + 5, 4));
            var subject = (SensorNetSubject) bytes[offset + 10];
            // For an 18-byte packet this takes 5 bytes starting 11 bytes after offset.
            var payload = bytes.GetChunk(offset + HeaderLength, length - HeaderAndChecksumOverhead);

            return new SensorNetPacket(destIP, srcIP, subject, payload);
        }

        /// <summary>
        /// Checks run in order: the sync byte, at least 13 bytes after offset, then the declared
        /// length fitting in the input.
        /// </summary>
        private static void AssertValidPacketFormat(ImmutableBinaryChunk bytes, int offset = 0)
        {
            if (bytes[offset] != 0xA5)
                throw new SensorNetPacketFormatException("SensorNet packets must start with a sync byte, 0xA5");

            if (bytes.Length < offset + HeaderAndChecksumOverhead) { throw new SensorNetPacketFormatException("Byte stream too short to contain a full SensorNet packet"); }

            var length = bytes[offset + 9];
            if (bytes.Length < offset + length)
            {
                throw new SensorNetPacketFormatException("Byte stream too short to contain a SensorNet packet of specified length");
            }
        }

        /// <summary>
        /// Serializes the whole packet just to read its last two bytes as a big-endian value.
        /// </summary>
        public int GetChecksum()
        {
            var buffer = GetBytes();
            var byte1 = buffer[buffer.Length - 2];
            var byte2 = buffer[buffer.Length - 1];

            return (byte1 << 8) | byte2;
        }

        /// <summary>
        /// Virtual so a derived packet can return a larger buffer. GetHeaderBytes fills only the
        /// first 11 bytes, and GetBytes copies the whole returned buffer before the payload.
        /// </summary>
        protected virtual byte[] BuildSubjectBuffer() { return new byte[HeaderLength]; }

        protected virtual byte[] GetHeaderBytes()
        {
            var buffer = BuildSubjectBuffer();

            // FF is reserved in the length byte, so the base BinaryLength tops out at 254, which
            // is a 241-byte payload.
            if (BinaryLength >= 255)
            {
                throw new 
                    SensorNetPacketFormatException("Packet length must be under 255 in order to avoid using the reserved FF length value as a literal length");
            }

            var i = 0;

            buffer[i++] = SensorNetPacket.SyncByte;

            var destIP = DestinationID.ToBytes();
            Array.Copy(destIP, 0, buffer, i, destIP.Length);
            i += destIP.Length;

            var srcIP = SourceID.ToBytes();
            Array.Copy(srcIP, 0, buffer, i, srcIP.Length);
            i += srcIP.Length;

            // This cast is lossless because of the check above.
            buffer[i++] = (byte) BinaryLength;

            buffer[i++] = (byte) Subject;

            return buffer;
        }

        public byte[] GetBytes()
        {
            var buffer = new byte[BinaryLength];
            GetBytes(buffer, 0);
            return buffer;
        }

        /// <summary>
        /// The buffer must hold offset + BinaryLength bytes. The checksum span runs from offset to
        /// the end of the payload.
        /// </summary>
        public virtual void GetBytes(byte[] buffer, int offset)
        {
            var header = GetHeaderBytes();
            Array.Copy(header, 0, buffer, offset, header.Length);
            var i = offset + header.Length;

            if (buffer.Length < offset + BinaryLength)
            {
                throw new InvalidOperationException("Buffer is too small for packet");
            }

            Payload.CopyTo(buffer, i);
            i += Payload.Length;

            BitHelper.Checksum(buffer, offset, i - offset);
        }

        public string GetHex() { return BitHelper.BytesToHex(GetBytes()); }

        /// <summary>
        /// Rules are applied in order, and the first decisive one returns.
        /// </summary>
        public virtual bool IsResponseTo(SensorNetPacket request, SensorNetRequestOptions options)
        {
            // The reply must come from the device the request went to, unless AllowMismatchedIds
            // is set.
            if (!(request.DestinationID == SourceID || options.HasFlag(SensorNetRequestOptions.AllowMismatchedIds))) { return false; }
            
            SensorNetSubject subject;
            // Subjects with a special ack match on that ack subject alone, and the payload is not
            // checked.
            if (request.Subject.HasSpecialAck(out subject))
            {
                return Subject == subject;
            }

            // A plain Ack must echo the request's subject in payload byte 0. Other subjects pass
            // this check.
            if (!((Subject != SensorNetSubject.Ack) || (Payload[0] == (byte) request.Subject))) { return false; }
            
            if (request.Subject.HasSubjectExtension())
            {
                var requestBytes = request.GetBytes();
                // The byte right after the 11-byte header is the request's first payload byte,
                // which the reply must echo in its payload byte 1.
                var extendedSubject = requestBytes[HeaderLength];
                if (!(Payload.Length > 1 && Payload[1] == extendedSubject)) { return false; }
                // For these two extended subjects, reply bytes 2 and 3 must also match request
                // bytes 12 and 13. Example: request payload 00 07 09 needs a reply payload of ??
                // 00 07 09.
                if ((request.Subject == SensorNetSubject.TriggerEffectCommand) && extendedSubject == 0)
                {
                    return Payload.Length > 3 && Payload[2] == requestBytes[12] && Payload[3] ==
                        requestBytes[HeaderAndChecksumOverhead];
                }
                if ((request.Subject == SensorNetSubject.RedboxCommand) && extendedSubject == 0x22)
                {
                    return Payload.Length > 3 && Payload[2] == requestBytes[12] && Payload[3] ==
                        requestBytes[HeaderAndChecksumOverhead];
                }
            }

            return true;
        }


        /// <summary>
        /// Virtual so derived packets can report a different wire length. GetBytes sizes its buffer
        /// from this value.
        /// </summary>
        public virtual int BinaryLength { get { return HeaderAndChecksumOverhead + Payload.Length; } }
        public bool IsBroadcast { get { return DestinationID == DeviceId.GlobalBroadcastID; } }
        public bool IsAck { get { return Subject.IsAck(); } }
        public bool IsNack { get { return Subject == SensorNetSubject.Nack; } }
        public bool IsResponse { get { return IsNack || IsAck; } }
        /// <summary>
        /// Anything that is not an Ack or Nack counts as a request.
        /// </summary>
        public bool IsRequest { get { return !IsResponse; } }

        public SensorNetSubject RequestSubject
        {
            get
            {
                // Nack and plain Ack carry the request subject in payload byte 0. A special ack
                // maps back through IsSpecialAck, and any other subject is its own request
                // subject.
                if (IsNack || Subject == SensorNetSubject.Ack) { return (SensorNetSubject) Payload[0]; }
                SensorNetSubject subject;
                return Subject.IsSpecialAck(out subject) ? subject : Subject;
            }
        }
        
        /// <summary>
        /// Payload lengths are compared first, so CompareLists only sees equal-length lists.
        /// </summary>
        public override bool Equals(object obj)
        {
            var o = obj as SensorNetPacket;
            return o != null
                   && DestinationID == o.DestinationID
                   && SourceID == o.SourceID
                   && Subject == o.Subject
                   && Payload.Length == o.Payload.Length
                   && CollectionHelper.CompareLists(Payload, o.Payload) == 0;
        }

        /// <summary>
        /// Combines the same four parts Equals compares, multiplying by 397 before each XOR.
        /// </summary>
        public override int GetHashCode()
        {
            var hash = DestinationID.GetHashCode();
            hash = (hash*397) ^ SourceID.GetHashCode();
            hash = (hash*397) ^ Subject.GetHashCode();
            hash = (hash*397) ^ Payload.GetHashCode();
            return hash;
        }

        public override string ToString()
        {
            // Serializing here means ToString throws the same length exception as GetBytes for an
            // oversized packet.
            var bytes = GetBytes();
            var checksum = (bytes[bytes.Length - 2] << 8) | bytes[bytes.Length - 1];

            return
                string.Format("{0:X2} dst:{1} src:{2} len:{3:X2} subj:{4:X2}/{5} {6} crc:{7:X4}", SensorNetPacket.SyncByte, DestinationID,
                              SourceID, BinaryLength, (byte) Subject, Subject, Payload, checksum);
        }
    }
}
