/*
 * Parses a discovery report: a two-byte header holding the RF channel and adapter count, followed
 * by 10-byte DiscoveryDataPayload records. While building the record list, it adds up the records'
 * end-device counts into TotalNumberOfEndDevices.
 */
namespace ZalviRen.nLight.SensorNet.Packets.AirEcy {
	using System.Collections.Generic;
	using System.Linq;
	using ZalviRen.nLight.SensorNet.Packets.Redbox;

	public class EdgeDeviceDiscoveryPayload {
		private const int sizeOfDiscoveryData = 10;
		private const int headerLen = 2;
		public List<DiscoveryDataPayload> DiscoveryDataPayloads { get; private set; } = new List<DiscoveryDataPayload>();
		/// <summary>
		/// The array needs at least two bytes; a shorter one throws IndexOutOfRangeException at the
		/// header reads.
		/// </summary>
		public EdgeDeviceDiscoveryPayload(byte[] payload) {
			this.RfChannel = (RfChannel)payload[0];
			this.NumberOfAdapters = payload[1];
			this.TotalNumberOfEndDevices = 0;

			// The record count is the whole length divided by 10; for example, a 22-byte payload
			// gives 2 records, at offsets 2 and 12.
			int numberOfLayoutPackets = (payload.Length / sizeOfDiscoveryData);
			for (int i = 0; i < numberOfLayoutPackets; i++) {
				int offset = headerLen + i * sizeOfDiscoveryData;
				DiscoveryDataPayload tempDataPayload = new DiscoveryDataPayload(payload.Skip(offset).Take(sizeOfDiscoveryData).ToArray());
				this.DiscoveryDataPayloads.Add(tempDataPayload);
				// Indexing by i matches the record just added, because the list starts empty and
				// gains one entry per pass.
				this.TotalNumberOfEndDevices += this.DiscoveryDataPayloads[i].NumberOfEndDevices;
			}
		}

		public RfChannel RfChannel { get; private set; }


		public byte NumberOfAdapters { get; private set; }

		public int TotalNumberOfEndDevices { get; private set; }

	}
}
