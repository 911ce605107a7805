using System;
using System.IO;
using ZalviRen.Utils.Logging;
using ZalviRen.Utils.Bits;

namespace ZalviRen.nLight.SensorNet.Packets
{
	// we implement out own stream reader so we have better control over synchronization and reading individual packets
	public class SensorNetStreamReader
	{
		private static readonly ILog Log = LogProvider.For<SensorNetStreamReader>();

		// stream where byte come from:
		public Stream BaseStream { get; set; }

		public SensorNetStreamReader(Stream stream)
		{
			BaseStream = stream;
			_consumed = stream.Position;
		}
		#region basic I/O
		/// <summary>
		/// -2 means nothing has been peeked yet. -1 means end of stream.
		/// </summary>
		private int _peekedByte = -2;
		private long _consumed;
		private byte[] _peekedHeader;
		private byte[] _peekedPacket;

		public int PeekByte()  // Look at next byte in stream, but do not remove from Stream
		{
			if (_peekedByte == -2)
				_peekedByte = BaseStream.ReadByte();

			if (_peekedByte == -1)
			{
				// Tries again after reaching the end in case the stream has grown since, as with a
				// live buffer.
				if (_consumed < BaseStream.Length)
					_peekedByte = BaseStream.ReadByte();
			}

			return _peekedByte;
		}

		public bool EndOfStream => PeekByte() == -1;

		// Cancel everything we've peeked out upto this point; don't actually read anything from the stream, but everything upto
		// this position will not be reexamined.  Return consumed byte count.
		private long Consume(int count)
		{
			_consumed += count;
			_peekedByte = -2;
			_peekedHeader = null;
			_peekedPacket = null;
			return _consumed;
		}

		public void ConsumeToSyncByte()
		{
			while (PeekByte() >= 0 && PeekByte() != 0xA5)
			{
				Consume(1);
			}
		}

		/// <summary>
		/// The header is 11 bytes and starts with the sync byte 0xA5.
		/// </summary>
		public bool CanPeekHeader => _peekedHeader != null || (PeekByte() == 0xA5 && _consumed + 11 <= BaseStream.Length);

		public byte[] PeekHeader()
		{
			if (_peekedHeader != null)
				return _peekedHeader;

			var buffer = new byte[11];

			// Read sync byte
			if (PeekByte() >= 0)
				buffer[0] = (byte)PeekByte();

			var bytesRemaining = buffer.Length - 1;

			// The header is cached only after a full read. After a short read, the partly filled
			// buffer is returned but not kept.
			if (BaseStream.Read(buffer, 1, bytesRemaining) == bytesRemaining)
			{
				_peekedHeader = buffer;
			}

			return buffer;
		}

		private static int GetPacketLength(System.Collections.Generic.IList<byte> header)
		{
			// Byte 9 of the header holds the total packet length, header included.
			return header[9];
		}

		public bool CanReadPacket
		{
			get
			{
				if (_peekedPacket != null)
					return true;

				if (!CanPeekHeader)
					return false;

				var header = PeekHeader();
				var len = GetPacketLength(header);

				if (len < header.Length)
					return false;

				return ((_consumed + len) <= BaseStream.Length);
			}
		}

		public byte[] PeekPacket()
		{
			if (_peekedPacket != null)
				return _peekedPacket;

			var header = PeekHeader();

			var packetLength = GetPacketLength(header);
			if (packetLength < header.Length)
				throw new FormatException($"Packet length {packetLength} is shorter than the header length {header.Length}");

			var buffer = new byte[packetLength];
			header.CopyTo(buffer, 0);
			var bytesRemaining = buffer.Length - header.Length;

			if (BaseStream.Read(buffer, header.Length, bytesRemaining) == bytesRemaining)
			{
				_peekedPacket = buffer;
			}

			return buffer;
		}

		public SensorNetPacket ReadPacket()
		{
			var buffer = PeekPacket();
			Consume(buffer.Length);
			return SensorNetPacket.FromBytes(buffer, 0);
		}

		#endregion

		public bool ConsumeToValidPacket()
		{
			while (true)
			{
				// Let's go ahead and find the first two bytes of the packet

				// Look for sync-byte
				if (!CanPeekHeader)
					ConsumeToSyncByte();

				if(!CanPeekHeader)
					return false;

				// Lengths under 13 cannot hold an 11-byte header plus a 2-byte checksum. Setting
				// the stream position back to just after the false sync byte lets scanning resume
				// there.
				if (CanPeekHeader && GetPacketLength(PeekHeader()) < 13)  // Packet shorter than minimum packet length
				{
					// Looking for something that looks like the beginning of packet
					// Found some other byte, consume it
					BaseStream.Position = Consume(1);
					continue;
				}

				// We've found a sync-byte
				if (!CanReadPacket)
					return false;

				var packet = PeekPacket();

				byte Cka;
				byte Ckb;

				BitHelper.Checksum(packet, 0, packet.Length - 2, out Cka, out Ckb);

				// The last two bytes hold the checksum, high byte first. They are compared against
				// the checksum computed over all the bytes before them.
				int packetCRC = packet[packet.Length -2] << 8 | packet[packet.Length -1];
				int Ck = (Cka << 8 | Ckb);

				if (Ck == packetCRC)
				{
					// We've found a valid packet
					return true;
				}

				Log.Info("Checksum invalid, looking for sync-byte");
				// Invalid checksum; consume the sync byte and resync
				BaseStream.Position = Consume(1);
			}
		}
	}
}
