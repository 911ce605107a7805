using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;

namespace ZalviRen.Foundation.BluetoothLE
{
    /// <summary>
    /// The Bluetooth LE adapter of the host: scans for advertising devices and reports them.
    /// </summary>
    public interface IBleAdapter
    {
        /// <summary>
        /// Occurs for every advertisement received during a scan.
        /// </summary>
        event EventHandler<BleAdvertisementPackage> DeviceScanned;

        /// <summary>
        /// Occurs the first time a device is seen in a scan.
        /// </summary>
        event EventHandler<BleDeviceBase> DeviceDiscovered;

        /// <summary>
        /// Occurs when the adapter is powered on or off or becomes unavailable.
        /// </summary>
        event EventHandler<BleAdapterState> StateChanged;

        /// <summary>
        /// Gets whether a scan is running.
        /// </summary>
        bool IsScanning { get; }

        /// <summary>
        /// Gets the devices found by scans; a device's Rssi and ScanResponse follow its latest
        /// advertisement.
        /// </summary>
        ObservableCollection<BleDeviceBase> Devices { get; }

        /// <summary>
        /// Scans for devices that advertise the given service (Guid.Empty: every device). The
        /// task stays pending while the scan runs and ends as canceled when the token is
        /// cancelled or StopScanningForDevices is called.
        /// </summary>
        Task ScanForDevicesAsync(Guid serviceUuid = default(Guid), CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Stops the running scan, if any.
        /// </summary>
        void StopScanningForDevices();
    }
}
