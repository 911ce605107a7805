using System.Linq;
using Xunit;
using ZalviRen.Utils.XModem;

namespace ZalviRen.Tests.Utils
{
    public class XModemCoordinatorTests
    {
        private static XModemPacket Packet(XModemPacketType type) => new XModemPacket(type);

        [Fact]
        public void Transfer_SendsBlocksResendsOnNakAndEndsWithEot()
        {
            var data = Enumerable.Range(0, 130).Select(i => (byte)i).ToArray();
            var xmodem = new XModemCoordinator(new GenericFile(data));

            // Nothing to resend before the receiver asks for the first block.
            Assert.Equal(XModemDirectiveType.DoNothing, xmodem.ProcessPacket(null).DirectiveType);

            // 'C' starts the transfer in CRC mode: SOH, block 1, its complement, 128 data bytes, 2 CRC bytes.
            var first = xmodem.ProcessPacket(Packet(XModemPacketType.Request)).Packets.Single().Encode();
            Assert.Equal(133, first.Length);
            Assert.Equal(new byte[] { 0x01, 0x01, 0xFE, 0x00, 0x01 }, first.Take(5));
            Assert.Equal(130, xmodem.BytesRemaining);

            // NAK and a timeout resend the same block.
            Assert.Equal(first, xmodem.ProcessPacket(Packet(XModemPacketType.NAK)).Packets.Single().Encode());
            Assert.Equal(first, xmodem.ProcessPacket(null).Packets.Single().Encode());

            // ACK moves on; the last 2 bytes are padded with 0x1A.
            var second = xmodem.ProcessPacket(Packet(XModemPacketType.ACK)).Packets.Single().Encode();
            Assert.Equal(new byte[] { 0x01, 0x02, 0xFD, 0x80, 0x81, 0x1A }, second.Take(6));
            Assert.Equal(2, xmodem.BytesRemaining);

            var eot = xmodem.ProcessPacket(Packet(XModemPacketType.ACK));
            Assert.Equal(new byte[] { 0x04 }, eot.Packets.Single().Encode());
            Assert.Equal(100, (int)xmodem.PercentComplete);
            Assert.Equal(XModemDirectiveType.Complete, xmodem.ProcessPacket(Packet(XModemPacketType.ACK)).DirectiveType);
        }

        [Fact]
        public void Transfer_StopsWhenTheReceiverCancels()
        {
            var xmodem = new XModemCoordinator(new GenericFile(new byte[10]));
            xmodem.ProcessPacket(Packet(XModemPacketType.Request));
            Assert.Equal(XModemDirectiveType.Cancel, xmodem.ProcessPacket(Packet(XModemPacketType.CAN)).DirectiveType);
        }

        [Fact]
        public void Defragmenter_JoinsFragmentsAndChecksTheCrc()
        {
            var block = new XModemPacket(5, new byte[] { 1, 2, 3 }, true).Encode();
            var defragmenter = new XModemDefragmenter();
            defragmenter.Consume(block.Take(100).ToArray());
            Assert.False(defragmenter.IsFinished);
            defragmenter.Consume(block.Skip(100).ToArray());
            Assert.True(defragmenter.IsFinished);
            Assert.Equal(5, defragmenter.Packet.BlockNumber);

            block[10] ^= 0xFF;
            Assert.Throws<System.ArgumentException>(() => new XModemDefragmenter().Consume(block));
        }
    }
}
