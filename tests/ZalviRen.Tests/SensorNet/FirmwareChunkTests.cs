using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Comm;
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.Utils.Bits;

namespace ZalviRen.Tests.SensorNet
{
    public class FirmwareChunkTests
    {
        /// <summary>
        /// A device behind the client: acknowledges every request and reports its firmware mode,
        /// 'B' once told to enter the bootloader and 'F' again after the download completes.
        /// </summary>
        private class RecordingClient : AccessPointClientBase
        {
            public readonly List<SensorNetPacket> Sent = new List<SensorNetPacket>();
            private char _mode = 'F';

            public RecordingClient() : base(DeviceId.RedboxConnectedId)
            {
                StartRequests();
            }

            protected override Task SendPriorityRequestAsync(SensorNetRequest request)
            {
                var packet = request.Packet;
                Sent.Add(packet);
                if (packet.Subject == SensorNetSubject.EnterBootloader) _mode = 'B';
                if (packet.Subject == SensorNetSubject.DownloadComplete) _mode = 'F';

                var payload = packet.Subject == SensorNetSubject.ReadUserLabelAndFirmwareNumber
                    ? Encoding.ASCII.GetBytes("Label\0\0\0\0\0\0\0\0\0\0\0\0\0\0\0" + _mode + "0194ABCD000D")
                    : new[] { (byte)packet.Subject };
                request.SetResponse(new SensorNetPacket(packet.SourceID, packet.DestinationID,
                    packet.Subject == SensorNetSubject.ReadUserLabelAndFirmwareNumber ? packet.Subject : SensorNetSubject.Ack, payload));
                return Task.CompletedTask;
            }
        }

        [Fact]
        public async Task ImageChunks_CarryTheirAddressAndEndWithCrcAndLength()
        {
            var image = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
            // An MSP430 text image that ends at 0xFFFF.
            var text = "@FFF0\n" + string.Join(" ", image.Select(b => b.ToString("X2"))) + "\nq\n";
            var client = new RecordingClient();

            await client.SendFirmwareFile(new DeviceId("00A1B2C3"), new MemoryStream(Encoding.ASCII.GetBytes(text)),
                AccessPointClientBase.FirmwareState.Application,
                new FirmwareUpdateOptions { MaxPayloadSize = 6, EnterBootloaderWaitTime = 0, EraseFlashWaitTime = 0, RebootWaitTime = 0 });

            var chunks = client.Sent.Where(p => p.Subject == SensorNetSubject.FastSendAppData).Select(p => p.Payload.ToArray()).ToList();
            Assert.Equal(new[] { 0xFFF0, 0xFFF4, 0xFFF8, 0xFFFC }, chunks.Select(c => (c[0] << 8) | c[1]));
            Assert.Equal(image, chunks.SelectMany(c => c.Skip(2)));

            var crc = BitHelper.CalcCrc16(new ArraySegment<byte>(image), 0x8005);
            var done = client.Sent.Single(p => p.Subject == SensorNetSubject.DownloadComplete).Payload.ToArray();
            Assert.Equal(BitHelper.BigEndian.GetBytes(crc).Concat(new byte[] { 0x00, 0x10 }), done);
        }

        [Fact]
        public async Task ImageChunks_FillTheGapBeforeASecondBlockWith0xFF_SoTheirAddressesStayTrue()
        {
            var text = "@FFE8\n01 02\n@FFF8\n03 04 05 06 07 08 09 0A\nq\n";
            var client = new RecordingClient();

            await client.SendFirmwareFile(new DeviceId("00A1B2C3"), new MemoryStream(Encoding.ASCII.GetBytes(text)),
                AccessPointClientBase.FirmwareState.Application,
                new FirmwareUpdateOptions { MaxPayloadSize = 10, EnterBootloaderWaitTime = 0, EraseFlashWaitTime = 0, RebootWaitTime = 0 });

            var chunks = client.Sent.Where(p => p.Subject == SensorNetSubject.FastSendAppData).Select(p => p.Payload.ToArray()).ToList();
            Assert.Equal(new[] { 0xFFE8, 0xFFF0, 0xFFF8 }, chunks.Select(c => (c[0] << 8) | c[1]));
            Assert.Equal(new byte[] { 1, 2 }.Concat(Enumerable.Repeat((byte)0xFF, 14)).Concat(Enumerable.Range(3, 8).Select(i => (byte)i)),
                chunks.SelectMany(c => c.Skip(2)));
        }
    }
}
