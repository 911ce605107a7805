using System;
using System.Collections.Generic;

namespace ZalviRen.Foundation.BluetoothLE
{
    /// <summary>
    /// A simulated advertising peripheral for <see cref="MockBleAdapter"/>: it carries the
    /// manufacturer data the peripheral advertises and builds the device a scan discovers.
    /// </summary>
    public class MockScanResponseGenerator
    {
        /// <summary>
        /// Gets the id of the simulated peripheral; the devices it builds carry the same id.
        /// </summary>
        public Guid Id { get; private set; }

        /// <summary>
        /// Gets the GATT services of the simulated peripheral.
        /// </summary>
        public IEnumerable<BleServiceDefinition> Services { get; private set; }

        /// <summary>
        /// Gets or sets the manufacturer specific data that is advertised.
        /// </summary>
        public byte[] ScanResponse { get; set; }

        /// <summary>
        /// Gets or sets the other data structures the peripheral advertises (local name, service
        /// UUID lists, service data), sent after the manufacturer data; none when null.
        /// </summary>
        public IList<BleAdvertisementValue> OtherAdvertisedValues { get; set; }

        /// <summary>
        /// Gets or sets whether the peripheral keeps advertising while connected, as the Redbox
        /// devices do; other peripherals stop advertising while connected.
        /// </summary>
        public bool AdvertisesWhileConnected { get; set; }

        public MockScanResponseGenerator(IEnumerable<BleServiceDefinition> services, Guid id)
        {
            Services = services;
            Id = id;
        }

        /// <summary>
        /// Builds the device that a scan reports for this peripheral.
        /// </summary>
        public virtual MockBleDevice GenerateDevice()
        {
            return new MockBleDevice(Services, Id);
        }
    }
}
