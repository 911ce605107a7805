/*
 * Builds reply packet bytes for a received SensorNet packet, reusing its source and destination
 * IDs. Ack and Nack echo the request's subject byte, followed by its first payload byte when the
 * subject has an extension. AckWithPayload appends extra bytes after that echo. Response sends a
 * caller-chosen subject and payload unchanged.
 */
using ZalviRen.nLight.SensorNet.Packets;
using System;
using System.Text;

namespace ZalviRen.Redbox.Simulator
{
    public static class ResponseHelper
    {
        public static byte[] Ack(SensorNetPacket packet)
        {
            var subjByte = (byte)packet.Subject;
            // For an extended subject the first payload byte is read, so such a request must carry
            // a non-empty payload.
            var headerPayload = packet.Subject.HasSubjectExtension() ? new byte[] { subjByte, packet.Payload[0] } : new byte[] { subjByte };
            var packetBytes = new SensorNetPacket(packet.SourceID, packet.DestinationID, SensorNetSubject.Ack, headerPayload).GetBytes();
            return packetBytes;
        }

        public static byte[] AckWithPayload(SensorNetPacket packet, byte[] payload)
        {
            var subjByte = (byte)packet.Subject;
            var headerPayload = packet.Subject.HasSubjectExtension() ? new byte[] { subjByte, packet.Payload[0] } : new byte[] { subjByte };

            var fullPayload = new byte[headerPayload.Length + payload.Length];
            // Example: an extended subject with a 3-byte extra payload gives a 5-byte array, with
            // the 2-byte echo first and the payload after it.
            Buffer.BlockCopy(headerPayload, 0, fullPayload, 0, headerPayload.Length);
            Buffer.BlockCopy(payload, 0, fullPayload, headerPayload.Length, payload.Length);

            var packetBytes = new SensorNetPacket(packet.SourceID, packet.DestinationID, SensorNetSubject.Ack, fullPayload).GetBytes();
            return packetBytes;
        }

        public static byte[] Response(SensorNetPacket packet, SensorNetSubject subject, byte[] payload)
        {
            return new SensorNetPacket(packet.SourceID, packet.DestinationID, subject, payload).GetBytes();
        }

        public static byte[] Nack(SensorNetPacket packet)
        {
            var subjByte = (byte)packet.Subject;
            var headerPayload = packet.Subject.HasSubjectExtension() ? new byte[] { subjByte, packet.Payload[0] } : new byte[] { subjByte };
            var packetBytes = new SensorNetPacket(packet.SourceID, packet.DestinationID, SensorNetSubject.Nack, headerPayload).GetBytes();
            return packetBytes;
        }
    }
}
